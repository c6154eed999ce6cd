using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// The native authoring engine's project handle; only ever used through a pointer.
/// </summary>
public struct AS_Project {
}

/// <summary>
/// The native authoring engine's open device handle; only ever used through a pointer.
/// </summary>
public struct AS_Device {
}

namespace melvimex.DVDWriter {
	/// <summary>
	/// The native authoring engine (libAuthorScript) as this assembly calls it.
	/// </summary>
	internal static unsafe class AuthorScript {

		private const string engine = "AuthorScript";

		/// <summary>Nonzero asks the engine to cancel.</summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate int AS_ProgressCallback(double progress, IntPtr user);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate void AS_MessageCallback(string message, IntPtr user);

		/// <summary>What AS_GetMediaState reports for the disc in an open device.</summary>
		internal enum MediaState {
			Blank = 0,
			NotPresent = 1,
			TrayOpen = 2,
			WriteProtected = 3,
			Incompatible = 4
		}

		[DllImport(engine)] internal static extern int AS_Init(string lang_code);
		[DllImport(engine)] internal static extern void AS_Quit();
		[DllImport(engine)] internal static extern IntPtr AS_GetErrorText(int error);
		[DllImport(engine)] internal static extern int AS_GetDriveCount();
		[DllImport(engine)] internal static extern int AS_GetDriveInfo(int index, StringBuilder name, StringBuilder product, int size);
		[DllImport(engine)] internal static extern int AS_GetMediaCapacity(string drive, out ulong capacity);
		[DllImport(engine)] internal static extern int AS_OpenDevice(string drive, AS_Device** device);
		[DllImport(engine)] internal static extern int AS_GetMediaState(AS_Device* device, out MediaState state);
		[DllImport(engine)] internal static extern IntPtr AS_GetDeviceDetail(AS_Device* device);
		[DllImport(engine)] internal static extern void AS_CloseDevice(AS_Device* device);
		[DllImport(engine)] internal static extern int AS_CreateProject(VideoType standard, AS_ProgressCallback progress, AS_MessageCallback message, IntPtr user, AS_Project** project);
		[DllImport(engine)] internal static extern void AS_DeleteProject(AS_Project* project);
		[DllImport(engine)] internal static extern IntPtr AS_GetProjectDetail(AS_Project* project);
		[DllImport(engine)] internal static extern int AS_AddTitle(AS_Project* project, string[] streams, int count, out int accepted);
		[DllImport(engine)] internal static extern int AS_AddMenu(AS_Project* project, string background, string overlay, uint[] colors, int count);
		[DllImport(engine)] internal static extern int AS_AddButton(AS_Project* project, int menu, int x, int y, int width, int height, int colorIndex, bool targetIsMenu, int target);
		[DllImport(engine)] internal static extern int AS_SetLinks(AS_Project* project, bool skipMenuOnFirstPlay, RepeatMode repeatMode);
		[DllImport(engine)] internal static extern int AS_Write(AS_Project* project, AS_Device* device, string label, bool eject);

		/// <summary>
		/// The engine's message text for the code, followed by the project's detail where it has one.
		/// </summary>
		internal static string errorMessage(int error, AS_Project* project) {
			return withDetail(errorMessage(error), AS_GetProjectDetail(project));
		}

		internal static string errorMessage(int error, AS_Device* device) {
			return withDetail(errorMessage(error), AS_GetDeviceDetail(device));
		}

		internal static string errorMessage(int error) {
			return Marshal.PtrToStringAnsi(AS_GetErrorText(error));
		}

		private static string withDetail(string text, IntPtr detail) {
			string detailText = Marshal.PtrToStringAnsi(detail);
			return string.IsNullOrEmpty(detailText) ? text : text + ": " + detailText;
		}
	}
}
