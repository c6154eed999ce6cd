// Does the host program's part: loads DVDWriter.dll, creates the class marked [Library], and lists
// the drives or writes a disc through the melvimex.DiscCreator interfaces.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using melvimex.DiscCreator;

/// <summary>
/// Main returns 0 on success, 1 for a missing drive, no accepted movie or a lock or library
/// failure, and 2 for bad arguments.
/// </summary>
static class Program {
	const string usage = "usage: DiscHost.exe [DRIVE LABEL OVERLAY.png MENU_MOVIE MOVIE... [--pal] [--eject] [--skip-menu] [--repeat none|each|all]]";

	static int Main(string[] args) {
		// The plug-in is looked for next to the executable, and Single throws unless exactly one
		// type carries [Library].
		Assembly plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DVDWriter.dll"));
		var library = (ILibrary)Activator.CreateInstance(plugin.GetTypes().Single(t => t.IsDefined(typeof(LibraryAttribute), false)));
		// The finally below pairs every later return or caught error with uninitialize.
		library.initialize("en");
		try {
			if (args.Length == 0) {
				foreach (IDrive drive in library.Drives) {
					ulong? capacity = drive.MediaCapacity;
					Console.WriteLine("{0}: {1}", drive, capacity.HasValue ? capacity + " bytes free" : "no writable disc");
				}
				return 0;
			}
			return write(library, args);
		} catch (DriveLockException e) {
			Console.Error.WriteLine("Cannot lock the drive: {0} ({1})", e.ErrorCode, e.Message);
			return 1;
		} catch (LibraryError e) {
			Console.Error.WriteLine("Writing failed: {0}{1}", e.Message,
				e.IsCancelled ? " (cancelled)" : e.IsCapacityError ? " (the disc is too small)" : "");
			return 1;
		} finally {
			library.uninitialize();
		}
	}

	static int write(ILibrary library, string[] args) {
		var positional = new List<string>();
		bool pal = false, eject = false, skipMenu = false;
		int repeat = 0;
		// The loop stops once repeat turns negative: "--repeat each" consumes the next argument
		// and gives 1, while "--repeat loop" or a trailing "--repeat" gives -1 and leads to the
		// usage message.
		for (int i = 0; i < args.Length && repeat >= 0; i++) {
			if (args[i] == "--pal") pal = true;
			else if (args[i] == "--eject") eject = true;
			else if (args[i] == "--skip-menu") skipMenu = true;
			else if (args[i] == "--repeat") repeat = i + 1 < args.Length ? Array.IndexOf(new[] { "none", "each", "all" }, args[++i]) : -1;
			else positional.Add(args[i]);
		}
		if (positional.Count < 5 || repeat < 0) {
			Console.Error.WriteLine(usage);
			return 2;
		}
		// The two spaces keep "a" from matching a drive listed as "ab  ...".
		IDrive drive = library.Drives.FirstOrDefault(d => d.ToString().StartsWith(positional[0] + "  "));
		if (drive == null) {
			Console.Error.WriteLine("There is no drive named {0}.", positional[0]);
			return 1;
		}
		string overlay = positional[2], menuMovie = positional[3];
		// Lock can throw DriveLockException, which Main catches; the creator is disposed before
		// the lock.
		using (IDriveLock held = drive.Lock)
		using (var creator = (IDVDCreator)library.createCreator()) {
			bool cancelled = false;
			int shown = -1;
			// Setting e.Cancel keeps Ctrl+C from ending the process, and the flag is read only
			// through IsCancelled.
			Console.CancelKeyPress += (sender, e) => { e.Cancel = true; cancelled = true; };
			creator.VolumeLabel = positional[1];
			creator.Eject = eject;
			creator.SkipMenuOnFirstPlay = skipMenu;
			creator.IsNtsc = !pal;
			// The index into none, each, all lines up with RepeatMode's values 0, 1 and 2.
			creator.RepeatMode = (RepeatMode)repeat;
			creator.IsCancelled = () => cancelled;
			creator.OnMessage = Console.WriteLine;
			creator.OnProgress = progress => {
				// Prints only when the whole percentage changes, so 0.123 and 0.127 print 12 once;
				// shown starts at -1 so 0% is printed.
				if ((int)(progress * 100) != shown) Console.WriteLine("{0}%", shown = (int)(progress * 100));
			};
			int movies = 0;
			// Streams are separated by commas; refused movies aren't counted, so chapter indexes
			// cover accepted movies only.
			foreach (string movie in positional.Skip(4)) {
				if (creator.addMovie(movie.Split(','))) movies++;
				else Console.WriteLine("The plug-in refused the movie {0}.", movie);
			}
			if (movies == 0) {
				Console.Error.WriteLine("No movie to write.");
				return 1;
			}
			var chapterMenus = new List<ChapterBgInfo>();
			// Six movies per chapter menu: 14 movies give pages 0–5, 6–11 and 12–13.
			for (int first = 0; first < movies; first += 6) {
				chapterMenus.Add(new ChapterBgInfo(menuMovie, Enumerable.Range(first, Math.Min(6, movies - first)).ToArray()));
			}
			creator.buildMenu(creator.createMenuData(template(overlay), menuMovie, chapterMenus));
			creator.setupLinks();
			creator.write(held);
		}
		return 0;
	}

	static MenuTemplate.Button button(int x, int y, int width, int height) {
		return new MenuTemplate.Button { Bounds = new Rectangle(x, y, width, height), OverlayColorIndex = 0 };
	}

	/// <summary>
	/// Both menus share one overlay whose only colour set is index 0; chapter buttons form three
	/// columns and two rows, so k = 4 lands at x 270, y 230.
	/// </summary>
	static MenuTemplate template(string overlayImage) {
		var overlay = new MenuTemplate.Overlay {
			ImageFile = overlayImage,
			Colors = new[] { new MenuTemplate.Overlay.ColorSet { Color1 = Color.Black, Color2 = Color.White, Color3 = Color.Yellow } }
		};
		return new MenuTemplate {
			Top = new MenuTemplate.TopMenu { Overlay = overlay, Play = button(100, 300, 200, 60), Chapter = button(420, 300, 200, 60) },
			Chapter = new MenuTemplate.ChapterMenu {
				Overlay = overlay,
				Chapters = Enumerable.Range(0, 6).Select(k => button(60 + k % 3 * 210, 80 + k / 3 * 150, 180, 120)).ToList(),
				Top = button(60, 400, 120, 40), Prev = button(200, 400, 120, 40),
				Next = button(340, 400, 120, 40), First = button(480, 400, 120, 40)
			}
		};
	}
}
