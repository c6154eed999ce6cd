using System;
using System.Runtime.InteropServices;
using melvimex.DiscCreator;

namespace melvimex.DVDWriter {
	/// <summary>
	/// Converts the host's menu types and errors to the Writer's and back, and frees the native
	/// memory that DriveLock and Writer hold.
	/// </summary>
	internal static class DvdWriter {

		/// <summary>
		/// A null overlay stays null.
		/// </summary>
		internal static Writer.Overlay convertOverlay(MenuTemplate.Overlay overlay) {
			if (overlay == null) {
				return null;
			}
			Writer.Overlay result = new Writer.Overlay();
			result.ImageFile = overlay.ImageFile;
			result.Colors = Array.ConvertAll(overlay.Colors, colorSet => new Writer.Overlay.ColorSet {
				Color1 = colorSet.Color1, Color2 = colorSet.Color2, Color3 = colorSet.Color3
			});
			return result;
		}

		internal static Writer.Button convertButton(MenuTemplate.Button button) {
			Writer.Button result = new Writer.Button();
			result.Bounds = button.Bounds;
			result.OverlayColorIndex = button.OverlayColorIndex;
			return result;
		}

		internal static Writer.ChapterButton convertChapterButton(MenuTemplate.Button button, int movieIndex) {
			Writer.ChapterButton result = new Writer.ChapterButton();
			result.button = convertButton(button);
			result.movieIndex = movieIndex;
			return result;
		}

		internal static ProxyException convertException(AuthorScriptException exception) {
			return new ProxyException(exception);
		}

		/// <summary>
		/// Closes the device; bit 1 of flags also frees the memory holding it.
		/// </summary>
		internal static unsafe void deleteDevice(Device* device, uint flags) {
			AuthorScript.AS_CloseDevice(device->handle);
			if ((flags & 1u) != 0) {
				Marshal.FreeHGlobal((IntPtr)device);
			}
		}

		/// <summary>
		/// Deletes the project and lets its Writer go; bit 1 of flags also frees the memory holding them.
		/// </summary>
		internal static unsafe void deleteResource(WriterResource* resource, uint flags) {
			AuthorScript.AS_DeleteProject(resource->project);
			GCHandle.FromIntPtr(resource->writer).Free();
			if ((flags & 1u) != 0) {
				Marshal.FreeHGlobal((IntPtr)resource);
			}
		}
	}
}
