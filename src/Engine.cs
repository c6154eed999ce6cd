/*
 * Adapts the native authoring engine to the DiscCreator library interfaces. Engine starts and
 * stops the engine and reports a start failure by throwing. Drives reads the drive list from the
 * engine. The proxy classes wrap these results as DiscCreator objects: LibraryProxy hands out
 * DriveProxy and CreatorProxy instances, and DriveProxy turns device errors raised while locking
 * into DriveLockException codes.
 */
using System.Collections.Generic; 
namespace melvimex.DVDWriter { 
    public static class Engine { 
        public static void initialize(string lang_code) {
            // Any nonzero return is an engine error code and becomes an AuthorScriptException
            // carrying its message and flags. For example, code 33 yields IsCancelled true.
            int error = AuthorScript.AS_Init(lang_code);
            if (error != 0) {
                throw new AuthorScriptException(error);
            }
        }
        public static void uninitialize() { 
            AuthorScript.AS_Quit();
        }
    }

    /// <summary>
    /// The engine's drives, listed afresh at each call.
    /// </summary>
    public static class Drives {
        /// <summary>
        /// The count is read once and then each index is queried. An error on any drive throws, so
        /// the caller never receives a partial list.
        /// </summary>
        public static List<Drive> get() {
            List<Drive> list = new List<Drive>();
            int count = AuthorScript.AS_GetDriveCount();
            for (int i = 0; i < count; i++) {
                var name = new System.Text.StringBuilder(256);
                var product = new System.Text.StringBuilder(256);
                // Both buffers are built with 256 characters, so the one size taken from
                // name.Capacity also fits product.
                int error = AuthorScript.AS_GetDriveInfo(i, name, product, name.Capacity);
                if (error != 0) {
                    throw new AuthorScriptException(error);
                }
                list.Add(new Drive { name = name.ToString(), product = product.ToString() });
            }
            return list;
        }
    }

    [DiscCreator.Library]
    public sealed class LibraryProxy : DiscCreator.ILibrary {
        public void initialize(string lang_code) {
            Engine.initialize(lang_code);
        }
        public void uninitialize() { 
            Engine.uninitialize();
        }
        /// <summary>
        /// Each read builds a new list, querying the engine again and wrapping every Drive in a new
        /// DriveProxy. An engine error surfaces here as AuthorScriptException.
        /// </summary>
        public IEnumerable<DiscCreator.IDrive> Drives { 
            get {
                List<DiscCreator.IDrive> list = null;
                list = new List<DiscCreator.IDrive>();
                foreach (var drive in global::melvimex.DVDWriter.Drives.get()) { 
                    list.Add(new DriveProxy(drive));
                }
                IEnumerable<DiscCreator.IDrive> result;
                result = list;
                return result;
            }
        }
        /// <summary>
        /// Each call returns a new CreatorProxy; no instance is shared between calls.
        /// </summary>
        public DiscCreator.ICreator createCreator() { 
            DiscCreator.ICreator result = new CreatorProxy();
            return result;
        }
    }

    public sealed class DriveProxy : DiscCreator.IDrive { 
        /// <summary>
        /// Drive is a struct, so the proxy keeps its own copy of the name and product it was given.
        /// </summary>
        Drive drive;
        internal DriveProxy(Drive drive) {
            this.drive = drive;
        }
        public DiscCreator.IDriveLock Lock { 
            get { 
                MediaWriteProtected mediaWriteProtected = null;
                MediaIncompatible mediaIncompatible = null;
                MediaNotPresent mediaNotPresent = null;
                TrayOpen trayOpen = null;
                DeviceError deviceError = null;
                DiscCreator.IDriveLock result;
                // Each read constructs a new DriveLockProxy. The sealed subclasses are caught
                // before DeviceError so each maps to its own code, and any other DeviceError
                // becomes Code.Error. The original exception is kept as the inner exception.
                // Exceptions that are not DeviceError, such as AuthorScriptException, pass through
                // unchanged.
                try {
                    result = new DriveLockProxy(drive);
                } catch (MediaWriteProtected e) { 
                    mediaWriteProtected = e;
                    throw new DiscCreator.DriveLockException(DiscCreator.DriveLockException.Code.MediaWriteProtected,
                        mediaWriteProtected);
                } catch (MediaIncompatible e) { 
                    mediaIncompatible = e;
                    throw new DiscCreator.DriveLockException(DiscCreator.DriveLockException.Code.MediaIncompatible,
                        mediaIncompatible);
                } catch (MediaNotPresent e) {
                    mediaNotPresent = e;
                    throw new DiscCreator.DriveLockException(DiscCreator.DriveLockException.Code.MediaNotPresent,
                        mediaNotPresent);
                } catch (TrayOpen e) {
                    trayOpen = e;
                    throw new DiscCreator.DriveLockException(DiscCreator.DriveLockException.Code.TrayOpen,
                        trayOpen);
                } catch (DeviceError e) { 
                    deviceError = e;
                    throw new DiscCreator.DriveLockException(DiscCreator.DriveLockException.Code.Error,
                        deviceError);
                }
                return result;
            }
        }
        public ulong? MediaCapacity { 
            get { 
                var result = drive.MediaCapacity;
                return result;
            }
        }
        public sealed override string ToString() { 
            var result = drive.ToString();
            return result;
        }
    }

    /// <summary>
    /// Holds the top menu and chapter menu data. The list is stored by reference, so changes made
    /// to it after assignment show through Chapters.
    /// </summary>
    public sealed class MenuDataProxy : DiscCreator.IMenuData { 
        private Writer.TopMenuData topMenuData;
        public Writer.TopMenuData Top { 
            get { 
                var result = topMenuData;
                return result;
            }
            set { 
                topMenuData = value;
            }
        }
        private List<Writer.ChapterMenuData> chapterMenuDatas;
        public List<Writer.ChapterMenuData> Chapters { 
            get { 
                var result = chapterMenuDatas;
                return result;
            }
            set { 
                chapterMenuDatas = value;
            }
        }
    }

    /// <summary>
    /// Carries an engine failure to DiscCreator callers. It keeps the message, uses the source as
    /// the inner exception, and copies the cancellation and capacity flags.
    /// </summary>
    public sealed class ProxyException : DiscCreator.LibraryError {
        internal ProxyException(AuthorScriptException source)
            : base(source.Message, source) {
            IsCancelled = source.IsCancelled;
            IsCapacityError = source.IsCapacityError;
        }
    }

}
