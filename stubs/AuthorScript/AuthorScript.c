/* Stand-in for the native DVD authoring engine and recorder (libAuthorScript.so); the real engine
 * and drives are not rebuilt. Drives are the subfolders of $AUTHORSCRIPT_DRIVES; each holds a file
 * `media` with one line "STATE CAPACITY PRODUCT". Writing copies the project's files into the
 * drive's folder disc/ and describes the disc, one item a line, in disc/layout.txt. */
#include <dirent.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define MAX_ITEMS 99
#define MAX_STREAMS 16
#define MAX_BUTTONS 36
#define MAX_COLORS 48

typedef int (*AS_ProgressCallback)(double progress, void *user); /* nonzero asks to cancel */
typedef void (*AS_MessageCallback)(const char *message, void *user);

typedef struct AS_Device {
	char name[256], path[4096];
	struct AS_Device *next;
} AS_Device;

typedef struct { int x, y, width, height, color_index, target_is_menu, target; } Button;
typedef struct { char *streams[MAX_STREAMS]; int count; } Title;
typedef struct {
	char *background, *overlay;
	unsigned colors[MAX_COLORS];
	int color_count, button_count;
	Button buttons[MAX_BUTTONS];
} Menu;

typedef struct AS_Project {
	int standard, skip_menu, repeat_mode, title_count, menu_count;
	Title titles[MAX_ITEMS];
	Menu menus[MAX_ITEMS];
	AS_ProgressCallback progress;
	AS_MessageCallback message;
	void *user;
	char detail[4200];
} AS_Project;

static char language[16];
static AS_Device *open_devices;

const char *AS_GetErrorText(int code) {
	switch (code) {
	case 0: return "No error";
	case 1: return "Invalid argument";
	case 2: return "Out of memory";
	case 10: return "Drive not found";
	case 11: return "Drive is in use";
	case 12: return "No writable disc in the drive";
	case 20: return "File not found";
	case 21: return "Cannot write to the disc";
	case 25: return "Not enough space on the disc";
	case 33: return "Cancelled";
	default: return "Unknown error";
	}
}

int AS_Init(const char *lang) {
	snprintf(language, sizeof language, "%s", lang ? lang : "");
	return 0;
}

void AS_Quit(void) {
	language[0] = 0;
}

static int is_dir(const char *path) {
	struct stat st;
	return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

/* Lists the drive names, sorted; returns how many, or -1 when no drive folder is set. */
static int list_drives(struct dirent ***names) {
	const char *root = getenv("AUTHORSCRIPT_DRIVES");
	int count = root ? scandir(root, names, NULL, alphasort) : -1, kept = 0;
	char path[4096];
	for (int i = 0; i < count; i++) {
		snprintf(path, sizeof path, "%s/%s", root, (*names)[i]->d_name);
		if ((*names)[i]->d_name[0] != '.' && is_dir(path))
			(*names)[kept++] = (*names)[i];
		else
			free((*names)[i]);
	}
	return count < 0 ? -1 : kept;
}

static void free_drives(struct dirent **names, int count) {
	for (int i = 0; i < count; i++)
		free(names[i]);
	if (count >= 0)
		free(names);
}

static int drive_path(const char *drive, char *path, size_t size) {
	const char *root = getenv("AUTHORSCRIPT_DRIVES");
	if (!root || !drive || !*drive || strchr(drive, '/'))
		return 10;
	snprintf(path, size, "%s/%s", root, drive);
	return is_dir(path) ? 0 : 10;
}

static void read_media(const char *path, char *state, unsigned long long *capacity, char *product) {
	char file[4200], line[512] = "";
	int rest = 0;
	snprintf(file, sizeof file, "%s/media", path);
	FILE *f = fopen(file, "r");
	if (f) {
		if (!fgets(line, sizeof line, f))
			line[0] = 0;
		fclose(f);
	}
	strcpy(state, "none");
	*capacity = 0;
	product[0] = 0;
	line[strcspn(line, "\r\n")] = 0;
	if (sscanf(line, "%15s %llu %n", state, capacity, &rest) >= 2 && rest)
		strcpy(product, line + rest);
}

int AS_GetDriveCount(void) {
	struct dirent **names;
	int count = list_drives(&names);
	free_drives(names, count);
	return count < 0 ? 0 : count;
}

int AS_GetDriveInfo(int index, char *name, char *product, int size) {
	struct dirent **names;
	int count = list_drives(&names), error = index < 0 || index >= count ? 10 : 0;
	char path[4096], state[16], text[512];
	unsigned long long capacity;
	if (!error) {
		snprintf(name, size, "%s", names[index]->d_name);
		drive_path(name, path, sizeof path);
		read_media(path, state, &capacity, text);
		snprintf(product, size, "%s", text);
	}
	free_drives(names, count);
	return error;
}

/* States: 0 blank, 1 no disc, 2 tray open, 3 write protected, 4 not a writable DVD. */
static int media_state(const char *path, unsigned long long *capacity) {
	static const char *states[] = { "blank", "none", "open", "protected" };
	char state[16], product[512];
	read_media(path, state, capacity, product);
	for (int i = 0; i < 4; i++)
		if (!strcmp(state, states[i]))
			return i;
	return 4;
}

int AS_GetMediaCapacity(const char *drive, unsigned long long *capacity) {
	char path[4096];
	int error = drive_path(drive, path, sizeof path);
	if (error)
		return error;
	return media_state(path, capacity) == 0 ? 0 : 12;
}

int AS_OpenDevice(const char *drive, AS_Device **device) {
	char path[4096];
	int error = drive_path(drive, path, sizeof path);
	*device = NULL;
	if (error)
		return error;
	for (AS_Device *d = open_devices; d; d = d->next)
		if (!strcmp(d->path, path))
			return 11;
	AS_Device *d = calloc(1, sizeof *d);
	if (!d)
		return 2;
	snprintf(d->name, sizeof d->name, "%s", drive);
	snprintf(d->path, sizeof d->path, "%s", path);
	d->next = open_devices;
	open_devices = *device = d;
	return 0;
}

int AS_GetMediaState(AS_Device *device, int *state) {
	unsigned long long capacity;
	if (!device)
		return 1;
	*state = media_state(device->path, &capacity);
	return 0;
}

/* A device's detail is the name of its drive. */
const char *AS_GetDeviceDetail(AS_Device *device) {
	return device ? device->name : "";
}

void AS_CloseDevice(AS_Device *device) {
	for (AS_Device **d = &open_devices; *d; d = &(*d)->next)
		if (*d == device) {
			*d = device->next;
			free(device);
			return;
		}
}

int AS_CreateProject(int standard, AS_ProgressCallback progress, AS_MessageCallback message, void *user,
		AS_Project **project) {
	*project = calloc(1, sizeof **project);
	if (!*project)
		return 2;
	(*project)->standard = standard;
	(*project)->progress = progress;
	(*project)->message = message;
	(*project)->user = user;
	return 0;
}

void AS_DeleteProject(AS_Project *project) {
	if (!project)
		return;
	for (int i = 0; i < project->title_count; i++)
		for (int j = 0; j < project->titles[i].count; j++)
			free(project->titles[i].streams[j]);
	for (int i = 0; i < project->menu_count; i++) {
		free(project->menus[i].background);
		free(project->menus[i].overlay);
	}
	free(project);
}

const char *AS_GetProjectDetail(AS_Project *project) {
	return project ? project->detail : "";
}

static char *copy_text(const char *text) {
	return text ? strdup(text) : NULL;
}

/* A title is refused (accepted 0) when a stream file can't be read. */
int AS_AddTitle(AS_Project *project, const char **streams, int count, int *accepted) {
	*accepted = 0;
	if (!project || count < 1 || count > MAX_STREAMS || project->title_count >= MAX_ITEMS)
		return 1;
	for (int i = 0; i < count; i++) {
		FILE *f = streams[i] ? fopen(streams[i], "rb") : NULL;
		if (!f)
			return 0;
		fclose(f);
	}
	Title *title = &project->titles[project->title_count++];
	for (int i = 0; i < count; i++)
		title->streams[i] = copy_text(streams[i]);
	title->count = count;
	*accepted = 1;
	return 0;
}

int AS_AddMenu(AS_Project *project, const char *background, const char *overlay, const unsigned *colors, int count) {
	if (!project || !background || count < 0 || count > MAX_COLORS || project->menu_count >= MAX_ITEMS)
		return 1;
	Menu *menu = &project->menus[project->menu_count++];
	menu->background = copy_text(background);
	menu->overlay = copy_text(overlay);
	memcpy(menu->colors, colors, count * sizeof *colors);
	menu->color_count = count;
	return 0;
}

int AS_AddButton(AS_Project *project, int menu, int x, int y, int width, int height, int color_index,
		int target_is_menu, int target) {
	if (!project || menu < 0 || menu >= project->menu_count || project->menus[menu].button_count >= MAX_BUTTONS)
		return 1;
	Menu *m = &project->menus[menu];
	m->buttons[m->button_count++] = (Button){ x, y, width, height, color_index, target_is_menu, target };
	return 0;
}

int AS_SetLinks(AS_Project *project, int skip_menu, int repeat_mode) {
	if (!project)
		return 1;
	project->skip_menu = skip_menu;
	project->repeat_mode = repeat_mode;
	return 0;
}

static void say(AS_Project *project, const char *format, ...) {
	char text[4300];
	va_list args;
	va_start(args, format);
	vsnprintf(text, sizeof text, format, args);
	va_end(args);
	if (project->message)
		project->message(text, project->user);
}

static const char *base_name(const char *path) {
	const char *slash = strrchr(path, '/');
	return slash ? slash + 1 : path;
}

static int add_size(AS_Project *project, const char *file, unsigned long long *total) {
	struct stat st;
	if (!file)
		return 0;
	if (stat(file, &st) != 0) {
		snprintf(project->detail, sizeof project->detail, "%s", file);
		return 20;
	}
	*total += st.st_size;
	return 0;
}

static int copy_file(AS_Project *project, const char *file, const char *disc, unsigned long long *done,
		unsigned long long total) {
	char target[4200], buffer[65536];
	size_t n;
	int error = 0;
	if (!file)
		return 0;
	snprintf(target, sizeof target, "%s/%s", disc, base_name(file));
	FILE *in = fopen(file, "rb"), *out = in ? fopen(target, "wb") : NULL;
	snprintf(project->detail, sizeof project->detail, "%s", in ? target : file);
	if (!in)
		return 20;
	if (!out)
		error = 21;
	while (!error && (n = fread(buffer, 1, sizeof buffer, in)) > 0) {
		*done += n;
		if (fwrite(buffer, 1, n, out) != n)
			error = 21;
		else if (project->progress && project->progress((double)*done / total, project->user))
			error = 33;
	}
	fclose(in);
	if (out && fclose(out) != 0 && !error)
		error = 21;
	return error;
}

static void write_layout(AS_Project *project, FILE *f, const char *label) {
	fprintf(f, "label %s\nlanguage %s\nstandard %s\n", label, language, project->standard ? "PAL" : "NTSC");
	for (int i = 0; i < project->title_count; i++) {
		fprintf(f, "title %d", i);
		for (int j = 0; j < project->titles[i].count; j++)
			fprintf(f, " %s", base_name(project->titles[i].streams[j]));
		fprintf(f, "\n");
	}
	for (int i = 0; i < project->menu_count; i++) {
		Menu *m = &project->menus[i];
		fprintf(f, "menu %d background %s overlay %s colours", i, base_name(m->background),
			m->overlay ? base_name(m->overlay) : "-");
		for (int j = 0; j < m->color_count; j++)
			fprintf(f, " %08x", m->colors[j]);
		fprintf(f, "\n");
		for (int j = 0; j < m->button_count; j++) {
			Button *b = &m->buttons[j];
			fprintf(f, "button menu %d bounds %d,%d,%d,%d colour %d target %s %d\n", i, b->x, b->y, b->width,
				b->height, b->color_index, b->target_is_menu ? "menu" : "title", b->target);
		}
	}
	fprintf(f, "first_play %s\n", project->skip_menu ? "title 0" : "menu 0");
	for (int i = 0; i < project->title_count; i++) {
		if (project->repeat_mode == 1)
			fprintf(f, "title_end %d title %d\n", i, i);
		else if (project->repeat_mode == 2)
			fprintf(f, "title_end %d title %d\n", i, (i + 1) % project->title_count);
		else
			fprintf(f, "title_end %d menu 0\n", i);
	}
}

int AS_Write(AS_Project *project, AS_Device *device, const char *label, int eject) {
	char state[16], product[512], disc[4200], file[4300];
	unsigned long long capacity, total = 0, done = 0;
	int error = 0;
	if (!project || !device)
		return 1;
	label = label ? label : "";
	for (int i = 0; !error && i < project->title_count; i++)
		for (int j = 0; !error && j < project->titles[i].count; j++)
			error = add_size(project, project->titles[i].streams[j], &total);
	for (int i = 0; !error && i < project->menu_count; i++)
		if (!(error = add_size(project, project->menus[i].background, &total)))
			error = add_size(project, project->menus[i].overlay, &total);
	if (error)
		return error;
	read_media(device->path, state, &capacity, product);
	if (total > capacity) {
		snprintf(project->detail, sizeof project->detail, "%llu bytes needed, %llu on the disc", total, capacity);
		return 25;
	}
	snprintf(disc, sizeof disc, "%s/disc", device->path);
	mkdir(disc, 0777);
	say(project, "Writing %s to %s", label, device->name);
	for (int i = 0; !error && i < project->title_count; i++) {
		say(project, "Writing title %d", i);
		for (int j = 0; !error && j < project->titles[i].count; j++)
			error = copy_file(project, project->titles[i].streams[j], disc, &done, total);
	}
	for (int i = 0; !error && i < project->menu_count; i++) {
		say(project, "Writing menu %d", i);
		if (!(error = copy_file(project, project->menus[i].background, disc, &done, total)))
			error = copy_file(project, project->menus[i].overlay, disc, &done, total);
	}
	if (error)
		return error;
	snprintf(file, sizeof file, "%s/layout.txt", disc);
	FILE *f = fopen(file, "w");
	if (!f)
		return 21;
	write_layout(project, f, label);
	fclose(f);
	if (project->progress && project->progress(1.0, project->user))
		return 33;
	if (eject) {
		snprintf(file, sizeof file, "%s/media", device->path);
		if (!(f = fopen(file, "w")))
			return 21;
		fprintf(f, "open %llu %s\n", capacity, product);
		fclose(f);
	}
	say(project, "Finished writing %s", label);
	project->detail[0] = 0;
	return 0;
}
