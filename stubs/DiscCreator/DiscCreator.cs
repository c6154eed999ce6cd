// Stand-in for the disc-creation host's contract assembly (DiscCreator.dll): only the types and
// members that the DVD writer plug-in and the example use. The host program itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace melvimex.DiscCreator {
	/// <summary>Marks the class the host creates as the plug-in's library.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class LibraryAttribute : Attribute {
	}

	public interface ILibrary {
		void initialize(string lang_code);
		void uninitialize();
		IEnumerable<IDrive> Drives { get; }
		ICreator createCreator();
	}

	public interface IDrive {
		IDriveLock Lock { get; }
		ulong? MediaCapacity { get; }
	}

	public interface IDriveLock : IDisposable {
	}

	public interface IMenuData {
	}

	public enum RepeatMode {
		None = 0,
		RepeatEach = 1,
		RepeatAll = 2
	}

	public interface ICreator : IDisposable {
		string VolumeLabel { get; set; }
		bool Eject { get; set; }
		Action<string> OnMessage { get; set; }
		Action<double> OnProgress { get; set; }
		Func<bool> IsCancelled { get; set; }
		bool addMovie(IEnumerable<string> streams);
		void write(IDriveLock drive_lock);
	}

	public interface IDVDCreator : ICreator {
		bool SkipMenuOnFirstPlay { get; set; }
		bool IsNtsc { get; set; }
		RepeatMode RepeatMode { get; set; }
		IMenuData createMenuData(MenuTemplate menu_template, string top_bg_movie, IEnumerable<ChapterBgInfo> chapter_bg_movies);
		void buildMenu(IMenuData data);
		void setupLinks();
	}

	public class MenuTemplate {
		public TopMenu Top { get; set; }
		public ChapterMenu Chapter { get; set; }

		public class Button {
			public Rectangle Bounds { get; set; }
			public int OverlayColorIndex { get; set; }
		}

		public class Overlay {
			public string ImageFile { get; set; }
			public ColorSet[] Colors { get; set; }

			public struct ColorSet {
				public Color Color1 { get; set; }
				public Color Color2 { get; set; }
				public Color Color3 { get; set; }
			}
		}

		public class TopMenu {
			public Overlay Overlay { get; set; }
			public Button Play { get; set; }
			public Button Chapter { get; set; }
		}

		/// <summary>First may be null: the menu then has no First button.</summary>
		public class ChapterMenu {
			public Overlay Overlay { get; set; }
			public IEnumerable<Button> Chapters { get; set; }
			public Button Top { get; set; }
			public Button Prev { get; set; }
			public Button Next { get; set; }
			public Button First { get; set; }
		}
	}

	/// <summary>One chapter menu: its background movie and the indexes of the movies its buttons play.</summary>
	public class ChapterBgInfo {
		public string file;
		public int[] linkedMovieIndex;

		public ChapterBgInfo(string file, int[] linkedMovieIndex) {
			this.file = file;
			this.linkedMovieIndex = linkedMovieIndex;
		}
	}

	public class DriveLockException : Exception {
		public enum Code {
			MediaWriteProtected,
			MediaIncompatible,
			MediaNotPresent,
			TrayOpen,
			Error
		}

		public Code ErrorCode { get; }

		public DriveLockException(Code code, Exception inner) : base(inner.Message, inner) {
			ErrorCode = code;
		}
	}

	public class LibraryError : Exception {
		public LibraryError(string message, Exception inner) : base(message, inner) {
		}

		public bool IsCancelled { get; protected set; }
		public bool IsCapacityError { get; protected set; }
	}
}
