/*
 * Defines the exception types the disc writer throws. The base exception carries a cancellation
 * flag. An engine-error exception takes its message and its cancellation and capacity flags from a
 * numeric engine code. Device errors for drive states have fixed messages. DriveProxy in Engine.cs
 * catches each sealed device subclass before the general DeviceError, so each one keeps its own
 * drive-lock code.
 */
using System;
using System.Runtime.InteropServices;
namespace melvimex.DVDWriter { 
    public class DVDWriterException : Exception { 
        public DVDWriterException(string msg) : base(msg) { 
        }
        private bool isCancelled;
        public bool IsCancelled {
            [return: MarshalAs(UnmanagedType.U1)]
            get { 
                return isCancelled;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set { 
                isCancelled = value;
            }
        }
    }
    public class AuthorScriptException : DVDWriterException { 
        /// <summary>
        /// Error code 33 marks the failure as a cancellation and 25 as a capacity failure; any
        /// other code leaves both flags false. The message text comes from AuthorScript.errorMessage for the code
        /// and project.
        /// </summary>
        public unsafe AuthorScriptException(int error, global::AS_Project* project)
            : base(AuthorScript.errorMessage(error, project)) { 
            IsCancelled = 33 == error;
            IsCapacityError = 25 == error;
        }
        /// <summary>
        /// This overload maps codes the same way as the project overload, but it looks up the
        /// message against the device instead.
        /// </summary>
        public unsafe AuthorScriptException(int error, global::AS_Device* device)
            : base(AuthorScript.errorMessage(error, device)) {
            IsCancelled = 33 == error;
            IsCapacityError = 25 == error;
        }
        /// <summary>
        /// This overload has no project or device to look up against, as when the engine fails to
        /// start, so the message comes from the code alone.
        /// </summary>
        public AuthorScriptException(int error) :
            base(AuthorScript.errorMessage(error)) {
            IsCancelled = 33 == error;
            IsCapacityError = 25 == error;
        }
        /// <summary>
        /// No constructor here assigns this flag, so it reads false unless something sets it after
        /// construction.
        /// </summary>
        private bool isHardwareError;
        internal bool IsHardwareError { 
            [return: MarshalAs(UnmanagedType.U1)]
            get { 
                return isHardwareError;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set { 
                isHardwareError = value;
            }
        }
        private bool isCapacityError;
        internal bool IsCapacityError { 
            [return: MarshalAs(UnmanagedType.U1)]
            get { 
                return isCapacityError;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set { 
                isCapacityError = value;
            }
        }
    }
    /// <summary>
    /// This is the base of the drive-state errors. A handler that catches DeviceError before its
    /// sealed subclasses would take them all under one clause.
    /// </summary>
    public class DeviceError : DVDWriterException { 
        public DeviceError(string msg) : base(msg) { 
        }
    }
    public sealed class MediaWriteProtected : DeviceError { 
        public MediaWriteProtected() : base("Media write protected") { 
        }
    }
    public sealed class MediaIncompatible : DeviceError { 
        public MediaIncompatible() :base("Media not compatible") { 
        }
    }
    public sealed class MediaNotPresent : DeviceError { 
        public MediaNotPresent() :base("MediaNotPresent") { 
        }
    }
    public sealed class TrayOpen : DeviceError { 
        public TrayOpen() : base("TrayOpen") { 
        }
    }
}
