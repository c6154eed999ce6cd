/*
 * Runs LibraryProxy against drive folders created in a fresh temporary directory that
 * AUTHORSCRIPT_DRIVES points at; each drive folder's "media" file gives the disc state, capacity
 * and product name. The constructor initializes the library and Dispose uninitializes it and
 * deletes the directory, and xUnit builds a new instance for every test. Helpers create drives,
 * zero-filled files, an overlay image and a menu template whose buttons can be told apart by their
 * X position. Full writes are checked by reading the layout.txt written under the drive's disc
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using melvimex.DiscCreator;
using melvimex.DVDWriter;
using Xunit;

/// <summary>
/// Runs the plug-in as its host does, through LibraryProxy, on stand-in drives in a folder of its own.
/// </summary>
public class LibraryProxyTests : IDisposable {
	/// <summary>
	/// A unique folder per instance keeps tests from seeing each other's drives and files.
	/// </summary>
	readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
	readonly LibraryProxy library = new LibraryProxy();

	public LibraryProxyTests() {
		Directory.CreateDirectory(root);
		Environment.SetEnvironmentVariable("AUTHORSCRIPT_DRIVES", root);
		library.initialize("en");
	}

	public void Dispose() {
		library.uninitialize();
		Directory.Delete(root, true);
	}

	IDrive drive(string name, string media) {
		Directory.CreateDirectory(Path.Combine(root, name));
		File.WriteAllText(Path.Combine(root, name, "media"), media + "\n");
		return library.Drives.Single(d => d.ToString().StartsWith(name + "  "));
	}

	/// <summary>
	/// The byte counts matter in the capacity test: the titles alone hold over 200,000 bytes, far
	/// beyond a 1000-byte disc.
	/// </summary>
	string file(string name, int bytes) {
		string path = Path.Combine(root, name);
		File.WriteAllBytes(path, new byte[bytes]);
		return path;
	}

	/// <summary>
	/// A 100×50 image, so the menu data test can tell that the overlay was rescaled to 720 wide.
	/// </summary>
	string overlay() {
		string path = Path.Combine(root, "overlay.png");
		using (var bitmap = new Bitmap(100, 50)) {
			bitmap.Save(path, ImageFormat.Png);
		}
		return path;
	}

	/// <summary>
	/// Only X varies, so each button can be traced in the layout: 1 Play, 2 Chapter, 3 Top, 4 Prev,
	/// 5 Next, 6 First and 10 to 15 for the chapter buttons.
	/// </summary>
	static MenuTemplate.Button button(int x) {
		return new MenuTemplate.Button { Bounds = new Rectangle(x, 20, 30, 40), OverlayColorIndex = 1 };
	}

	/// <summary>
	/// Every overlay() call rewrites the same overlay.png, and first decides whether the chapter
	/// menu has a First button.
	/// </summary>
	MenuTemplate template(bool first) {
		var colors = new[] { new MenuTemplate.Overlay.ColorSet { Color1 = Color.Black, Color2 = Color.White, Color3 = Color.Red } };
		return new MenuTemplate {
			Top = new MenuTemplate.TopMenu {
				Overlay = new MenuTemplate.Overlay { ImageFile = overlay(), Colors = colors },
				Play = button(1), Chapter = button(2)
			},
			Chapter = new MenuTemplate.ChapterMenu {
				Overlay = new MenuTemplate.Overlay { ImageFile = overlay(), Colors = colors },
				Chapters = Enumerable.Range(10, 6).Select(button).ToList(),
				Top = button(3), Prev = button(4), Next = button(5), First = first ? button(6) : null
			}
		};
	}

	IDVDCreator creator(bool isNtsc) {
		var creator = (IDVDCreator)library.createCreator();
		creator.IsNtsc = isNtsc;
		return creator;
	}

	[Fact]
	public void DrivesAreListedWithNameProductAndCapacity() {
		drive("a", "blank 4700000000 Stand-in DVD-R");
		drive("b", "none 0 Stand-in DVD-RW");
		Assert.Equal(new[] { "a  Stand-in DVD-R", "b  Stand-in DVD-RW" }, library.Drives.Select(d => d.ToString()));
		Assert.Equal(new ulong?[] { 4700000000, null }, library.Drives.Select(d => d.MediaCapacity));
	}

	[Fact]
	public void ABlankDriveIsLockedOnceUntilReleased() {
		IDrive blank = drive("a", "blank 4700000000 DVD-R");
		IDriveLock held = blank.Lock;
		// While the first lock is held, a second lock fails with the general Error code, and once
		// it is disposed the drive can be locked again.
		var second = Assert.Throws<DriveLockException>(() => blank.Lock);
		Assert.Equal(DriveLockException.Code.Error, second.ErrorCode);
		held.Dispose();
		blank.Lock.Dispose();
	}

	[Theory]
	[InlineData("open", DriveLockException.Code.TrayOpen)]
	[InlineData("none", DriveLockException.Code.MediaNotPresent)]
	[InlineData("protected", DriveLockException.Code.MediaWriteProtected)]
	[InlineData("incompatible", DriveLockException.Code.MediaIncompatible)]
	public void EachDiscStateGivesItsLockCode(string state, DriveLockException.Code code) {
		IDrive unusable = drive("a", state + " 4700000000 DVD-R");
		Assert.Equal(code, Assert.Throws<DriveLockException>(() => unusable.Lock).ErrorCode);
		// The device was closed before the throw, so the same fault comes again, not a busy drive.
		Assert.Equal(code, Assert.Throws<DriveLockException>(() => unusable.Lock).ErrorCode);
	}

	[Theory]
	[InlineData(true, 480)]
	[InlineData(false, 576)]
	public void MenuDataPairsButtonsAndScalesOverlaysUntilDisposed(bool isNtsc, int height) {
		IDVDCreator creator = this.creator(isNtsc);
		var data = (MenuDataProxy)creator.createMenuData(template(false), "top.mpg",
			new[] { new ChapterBgInfo("chapters.mpg", new[] { 0, 1, 2, 3 }) });
		// Chapter buttons are paired with the movie indexes in order, so four indexes take the
		// first four of the six template buttons, X 10 to 13.
		Writer.ChapterMenuData chapter = data.Chapters.Single();
		Assert.Equal(new[] { 0, 1, 2, 3 }, chapter.ChapterButtons.Select(b => b.movieIndex));
		Assert.Equal(new[] { 10, 11, 12, 13 }, chapter.ChapterButtons.Select(b => b.button.Bounds.X));
		Assert.Null(chapter.FirstButton);
		string[] overlays = { data.Top.Overlay.ImageFile, chapter.Overlay.ImageFile };
		// Each menu gets its own scaled copy of the overlay, and disposing the creator deletes
		// both copies.
		Assert.NotEqual(overlays[0], overlays[1]);
		foreach (string scaled in overlays) {
			using (var image = new Bitmap(scaled)) {
				Assert.Equal(new Size(720, height), image.Size);
			}
		}
		creator.Dispose();
		Assert.DoesNotContain(overlays, File.Exists);
	}

	[Fact]
	public void AMovieWithAMissingStreamIsRefusedAndTheCreatorGoesOn() {
		using (IDVDCreator creator = this.creator(true)) {
			Assert.False(creator.addMovie(new[] { Path.Combine(root, "missing.vob") }));
			Assert.True(creator.addMovie(new[] { file("m.vob", 10) }));
		}
	}

	/// <summary>
	/// Writes two titles, the second with two streams, and two chapter menus with one movie each;
	/// the creator is disposed after the lock is released.
	/// </summary>
	List<string> write(IDrive target, bool cancel, List<double> progress, List<string> messages) {
		using (IDVDCreator creator = this.creator(true))
		using (IDriveLock held = target.Lock) {
			creator.VolumeLabel = "HOLIDAY";
			creator.Eject = true;
			creator.SkipMenuOnFirstPlay = true;
			creator.RepeatMode = melvimex.DiscCreator.RepeatMode.RepeatAll;
			creator.OnProgress = progress.Add;
			creator.OnMessage = messages.Add;
			creator.IsCancelled = () => cancel;
			Assert.True(creator.addMovie(new[] { file("one.vob", 100000) }));
			Assert.True(creator.addMovie(new[] { file("two_a.vob", 100000), file("two_b.vob", 100) }));
			creator.buildMenu(creator.createMenuData(template(true), file("top.mpg", 10),
				new[] { new ChapterBgInfo(file("chapters.mpg", 10), new[] { 0 }), new ChapterBgInfo(file("chapters.mpg", 10), new[] { 1 }) }));
			creator.setupLinks();
			creator.write(held);
		}
		// The layout is read only after the creator and the lock are both disposed.
		return File.ReadAllLines(Path.Combine(root, "dvd", "disc", "layout.txt")).ToList();
	}

	[Fact]
	public void ADiscIsWrittenWithTitlesMenusAndLinks() {
		IDrive target = drive("dvd", "blank 4700000000 DVD-R");
		var progress = new List<double>();
		var messages = new List<string>();
		List<string> layout = write(target, false, progress, messages);
		Assert.Equal(1.0, progress.Last());
		Assert.Equal(progress.OrderBy(p => p), progress);
		Assert.NotEmpty(messages);
		// Menus are numbered 0 for the top menu and 1 and 2 for the chapter pages, and the colours
		// appear as ARGB hex.
		Assert.Matches(@"^menu 0 background top\.mpg overlay \w+_scaled_overlay\.png colours ff000000 ffffffff ffff0000$", layout[5]);
		// The links follow the template: Play goes to title 0 and Chapter to menu 1, Prev on menu
		// 1 goes to menu 2 and Next on menu 2 back to menu 1, SkipMenuOnFirstPlay gives
		// first_play, and RepeatAll chains title 0 to 1 to 0; only a subset of the lines is
		// checked.
		Assert.Superset(new HashSet<string> {
			"label HOLIDAY", "language en", "standard NTSC", "title 0 one.vob", "title 1 two_a.vob two_b.vob",
			"button menu 0 bounds 1,20,30,40 colour 1 target title 0", "button menu 0 bounds 2,20,30,40 colour 1 target menu 1",
			"button menu 1 bounds 10,20,30,40 colour 1 target title 0", "button menu 2 bounds 10,20,30,40 colour 1 target title 1",
			"button menu 2 bounds 3,20,30,40 colour 1 target menu 0", "button menu 1 bounds 4,20,30,40 colour 1 target menu 2",
			"button menu 2 bounds 5,20,30,40 colour 1 target menu 1", "button menu 2 bounds 6,20,30,40 colour 1 target menu 1",
			"first_play title 0", "title_end 0 title 1", "title_end 1 title 0" }, new HashSet<string>(layout));
		Assert.True(File.Exists(Path.Combine(root, "dvd", "disc", "two_b.vob")));
		// Eject leaves the drive's media state as open.
		Assert.StartsWith("open ", File.ReadAllText(Path.Combine(root, "dvd", "media")));
	}

	[Theory]
	[InlineData("1000", false)]
	[InlineData("4700000000", true)]
	public void WriteFailuresKeepTheirMeaning(string capacity, bool cancel) {
		IDrive target = drive("dvd", "blank " + capacity + " DVD-R");
		// A 1000-byte disc must fail as a capacity error, and a cancelled write on a large disc
		// must fail as a cancellation, with the other flag false.
		var error = Assert.Throws<ProxyException>(() => write(target, cancel, new List<double>(), new List<string>()));
		Assert.Equal(!cancel, error.IsCapacityError);
		Assert.Equal(cancel, error.IsCancelled);
	}
}
