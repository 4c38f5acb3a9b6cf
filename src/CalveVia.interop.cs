/*
 * Binds the native library CalveVia.dll into .NET as one class that holds constants, static extern
 * entry points, callback delegates and sequential-layout classes, and has no fields. Status codes
 * are built as offsets from a shared base. Key codes, event numbers and class ids are the values
 * callers pass into the externs. Several entry points are bound twice: once with ref parameters,
 * and once with IntPtr or UIntPtr parameters through which the caller passes raw addresses. The
 * only managed logic is GetFeatureVersion, which moves a string through a CoTaskMem buffer around
 * the native call.
 */
using System;
using System.Runtime.InteropServices;

namespace CalveVia.Interop
{
    /// <summary>
    /// Holds the status codes, key codes and cdecl P/Invoke entry points of CalveVia.dll. Every
    /// native call returns an int status that callers compare against CALVEVIA_SUCCESS or one of
    /// the codes below.
    /// </summary>
    public class CalFunctions
    {
        // Base Code
        public const int CALVEVIA_BASECODE = 0xCA10000;

        // Success/Failure Status Codes
        public const int CALVEVIA_SUCCESS = 0;
        /// <summary>
        /// Success and failure sit outside the base range, so a test for "any CalveVia-specific
        /// error" has to treat 0 and 1 separately.
        /// </summary>
        public const int CALVEVIA_FAILURE = 1;

        // Bad Pointer Status Code
        public const int CALVEVIA_BADPOINTER = (CALVEVIA_BASECODE + 0x2);

        // Status Codes
        public const int CALVEVIA_STATUS_NOT_INITIALIZED = (CALVEVIA_BASECODE + 0x3);
        /// <summary>
        /// Each code here is CALVEVIA_BASECODE plus a small offset, so this one is 0xCA10000 + 0x4
        /// = 0xCA10004. Subtracting the base from a returned status gives back the offset.
        /// </summary>
        public const int CALVEVIA_STATUS_NULL_ARG = (CALVEVIA_BASECODE + 0x4);
        public const int CALVEVIA_STATUS_INVALID_ARG = (CALVEVIA_BASECODE + 0x5);
        public const int CALVEVIA_STATUS_MEM_ALLOC_FAILED = (CALVEVIA_BASECODE + 0x6);
        /// <summary>
        /// Each offset is written as a literal. A new code needs an offset that no other code uses,
        /// or two names would compare equal to the same returned status.
        /// </summary>
        public const int CALVEVIA_MISSING_SICPCLIENT = (CALVEVIA_BASECODE + 0x7);

        // BTIL/Log Status Codes
        public const int CALVEVIA_LOG_COULDNOTLOG = (CALVEVIA_BASECODE + 0x8);
        public const int CALVEVIA_LOG_GWERROR_LOCALENV = (CALVEVIA_BASECODE + 0x9);
        public const int CALVEVIA_LOG_GWERROR_SIGNALQCREATE = (CALVEVIA_BASECODE + 0xA);
        public const int CALVEVIA_LOG_MEMORYERROR = (CALVEVIA_BASECODE + 0xB);
        public const int CALVEVIA_LOG_MEMORYEXCEPTION = (CALVEVIA_BASECODE + 0xC);
        public const int CALVEVIA_LOG_THREADCREATIONERROR = (CALVEVIA_BASECODE + 0xD);
        public const int CALVEVIA_LOG_BTILFORMATERROR = (CALVEVIA_BASECODE + 0xE);
        public const int CALVEVIA_LOG_COULDNOTLOADGWDLL = (CALVEVIA_BASECODE + 0xF);
        public const int CALVEVIA_LOG_INTERNALLOGDATAERROR = (CALVEVIA_BASECODE + 0x10);
        public const int CALVEVIA_LOG_APINOTFOUND = (CALVEVIA_BASECODE + 0x11);
        public const int CALVEVIA_LOG_DISCONNECTIONSTATUS = (CALVEVIA_BASECODE + 0x12);
        public const int CALVEVIA_LOG_DATANOTAVAILABLE = (CALVEVIA_BASECODE + 0x13);
        /// <summary>
        /// The offsets are plain counts, not bit flags. For example, base + 0x3 shares bits with
        /// base + 0x1 and base + 0x2, so statuses have to be compared with == rather than masked.
        /// </summary>
        public const int CALVEVIA_BAD_BTIL_CONNECTION = (CALVEVIA_BASECODE + 0x14);
        public const int CALVEVIA_ERROR_STARTING_SICPCLEINT = (CALVEVIA_BASECODE + 0x15);
        public const int CALVEVIA_BAD_GW_CONNECTION = (CALVEVIA_BASECODE + 0x16);

        // Module Installation Status Codes
        public const int CALVEVIA_MODULE_MODULENOTFOUND = (CALVEVIA_BASECODE + 0x17);
        /// <summary>
        /// Module codes continue the same count, so this one is 0xCA10000 + 0x18 = 0xCA10018.
        /// </summary>
        public const int CALVEVIA_MODULE_UNINSTALLATIONFAILED = (CALVEVIA_BASECODE + 0x18);
        public const int CALVEVIA_MODULE_IMOD_REMOTE_OPENERERROR = (CALVEVIA_BASECODE + 0x19);
        public const int CALVEVIA_MODULE_IMOD_REMOTE_INTERFACEERROR = (CALVEVIA_BASECODE + 0x1A);
        public const int CALVEVIA_MODULE_REGISTERMODULE_FAILED = (CALVEVIA_BASECODE + 0x1B);
        public const int CALVEVIA_MODULE_BADCOLLECTION = (CALVEVIA_BASECODE + 0x1C);
        public const int CALVEVIA_MODULE_DELETEMODULE_FAILED = (CALVEVIA_BASECODE + 0x1D);
        public const int CALVEVIA_ERROR_ONLYSUPPORTED_WITH_GW = (CALVEVIA_BASECODE + 0x1E);
        public const int CALVEVIA_BAD_PCFILEORFOLDERPATH = (CALVEVIA_BASECODE + 0x1F);
        public const int CALVEVIA_MODULE_PACKAGEEXTRACTIONFAILED = (CALVEVIA_BASECODE + 0x20);

        //File service related Error Codes.
        public const int CALVEVIA_FILE_BAD_TARGETFILETPATH = (CALVEVIA_BASECODE + 0x21);
        public const int CALVEVIA_ERROR_ONLYSUPPORTED_WITH_BTIL = (CALVEVIA_BASECODE + 0x22);
        public const int CALVEVIA_FILE_BAD_TARGETFOLDERTPATH = (CALVEVIA_BASECODE + 0x23);
        public const int CALVEVIA_FILE_BAD_PCFILETPATH = (CALVEVIA_BASECODE + 0x24);
        public const int CALVEVIA_FILE_BAD_PCFOLDERPATH = (CALVEVIA_BASECODE + 0x25);
        public const int CALVEVIA_FILE_TARGETFILE_ALREADYEXIST = (CALVEVIA_BASECODE + 0x26);
        public const int CALVEVIA_FILE_TARGETFOLDER_ALREADYEXIST = (CALVEVIA_BASECODE + 0x27);

        /// <summary>
        /// This run ends at base + 0x2D, the highest offset in the class. The base-derived statuses
        /// therefore lie between 0xCA10002 and 0xCA1002D, and CALVEVIA_SUCCESS and CALVEVIA_FAILURE
        /// fall outside that span.
        /// </summary>
        public const int CALVEVIA_TARGET_NOT_CONNECTED = (CALVEVIA_BASECODE + 0x29);
        public const int CALVEVIA_INVALID_FEATURE_NAME = (CALVEVIA_BASECODE + 0x2A);
        public const int CALVEVIA_FEATURE_NOT_INSTALLED = (CALVEVIA_BASECODE + 0x2B);
        public const int CALVEVIA_MISMATCHED_VERSIONS = (CALVEVIA_BASECODE + 0x2C);
        public const int CALVEVIA_UNKNOWN_VERSION = (CALVEVIA_BASECODE + 0x2D);
        // Bad Device IDs
        public const int CALVEVIA_BADTARGETID = 0x93A0C09;

        //Refer calvevia.h
        public const int SYSTEMEXTENSION_STATUS_IN_USE = 0x40;
        /// <summary>
        /// These values are small literals, not offsets from CALVEVIA_BASECODE. A check that
        /// subtracts the base or tests the base range will not classify them.
        /// </summary>
        public const int SYSTEMEXTENSION_STATUS_NOESN = 0x41;
        public const int SYSTEMEXTENSION_STATUS_NOIMEI = 0x42;
        public const int SYSTEMEXTENSION_STATUS_NOMEID = 0x43;
        //App Query related status
        public const int SYSTEMEXTENSION_STATUS_APPNOTRUNNING = 0x44;

        /* AEE define return codes */
        public const int AEE_ECLASSNOTSUPPORT = 3;
        /// <summary>
        /// These return codes are literals as well. 3 and 10 do not collide with CALVEVIA_SUCCESS
        /// (0) or CALVEVIA_FAILURE (1), but they too sit outside the base range.
        /// </summary>
        public const int AEE_EBADCLASS = 10;
        public const int AEE_INVALID_CODE = 0xE010;
        /* Virtual key Mappings */
        public const int AVK_0 = 0xE121;
        /// <summary>
        /// AVK_0 through AVK_9 are consecutive, so digit d maps to AVK_0 + d. For 7 that is 0xE121
        /// + 7 = 0xE128, which is AVK_7.
        /// </summary>
        public const int AVK_1 = 0xE122;
        public const int AVK_2 = 0xE123;
        public const int AVK_3 = 0xE124;
        public const int AVK_4 = 0xE125;
        public const int AVK_5 = 0xE126;
        public const int AVK_6 = 0xE127;
        public const int AVK_7 = 0xE128;
        public const int AVK_8 = 0xE129;
        public const int AVK_9 = 0xE12A;
        /// <summary>
        /// The key codes are declared as int, but SendKeyPress, SendKeyDown and SendKeyUp take a
        /// ushort, so each needs a cast. Every AVK value here is at most 0xE182 and fits in 16
        /// bits, so the cast keeps it unchanged.
        /// </summary>
        public const int AVK_STAR = 0xE12B;
        /* Star key ('*'). */
        public const int AVK_POUND = 0xE12C;
        /* Pound key ('#'). */
        public const int AVK_POWER = 0xE12D;
        /* Power button. */
        public const int AVK_END = 0xE12E;
        public const int AVK_SEND = 0xE12F;
        public const int AVK_CLR = 0xE130;
        /* The "clear" key, for removing a numerical digit */
        public const int AVK_UP = 0xE131;
        /* Up navigation push-button */
        public const int AVK_DOWN = 0xE132;
        /* Down navigation push-button */
        public const int AVK_LEFT = 0xE133;
        /* Left navigation push-button */
        public const int AVK_RIGHT = 0xE134;
        /* Right navigation push-button */
        public const int AVK_SELECT = 0xE135;
        /* Key pressed to invoke menu selection */
        public const int AVK_SOFT1 = 0xE136;
        /// <summary>
        /// AVK_SOFT1 to AVK_SOFT4 run from 0xE136 to 0xE139, so soft key n is AVK_SOFT1 + n - 1.
        /// For 3 that gives 0xE138.
        /// </summary>
        public const int AVK_SOFT2 = 0xE137;
        public const int AVK_SOFT3 = 0xE138;
        public const int AVK_SOFT4 = 0xE139;
        /// <summary>
        /// The volume keys jump to 0xE147 after AVK_SOFT4 at 0xE139. Arithmetic on key codes only
        /// holds inside one consecutive run.
        /// </summary>
        public const int AVK_VOLUME_UP = 0xE147;
        /* Indicates the Volume Up key */
        public const int AVK_VOLUME_DOWN = 0xE148;
        /* Indicates the Volume Down key */
        public const int AVK_CAMERA = 0xE16B;
        /* Indicates the Camera key */
        public const int AVK_HOME = 0xE16D;
        public const int AVK_BACK = 0xE180;
        /// <summary>
        /// AVK_LAST holds 0xE182, the highest key value declared in the class.
        /// </summary>
        public const int AVK_LAST = 0xE182;
        /// <summary>
        /// The type is int. Passing it to a uint parameter such as the waitTime of SendKeyPress
        /// needs a cast, which keeps 500 unchanged because the value is not negative.
        /// </summary>
        public const int WAITTIME = 500;
        /// <summary>
        /// All EVT_ values fit in 16 bits; the largest is 0x7000. They can therefore be cast to the
        /// ushort w16Event of SendBrewEvent, SendBrewStringEvent and PostEvent without loss.
        /// </summary>
        public const int EVT_USER = 0x7000;
        public const int EVT_KEY = 0x100;
        public const int EVT_KEY_PRESS = 0x101;
        public const int EVT_POINTER_MOVE = 0x50C;
        /// <summary>
        /// This has the same number as CALVEVIA_FAILURE. Only the parameter it is passed in gives
        /// it its meaning, so a returned status of 1 must not be read as this value.
        /// </summary>
        public const int KB_LSHIFT = 0x01;

        /// <summary>
        /// The AEECLSID_ values are positive ints, so casting one to the uint clsID or w32ClassId
        /// parameters below keeps its value.
        /// </summary>
        public const int AEECLSID_SICPAPPLET = 0x01041FA2;
        public const int AEECLSID_EVENTTESTER = 0x033645C;
        public const int AEECLSID_BTILTESTAPP = 0x0109481D;
        /// <summary>
        /// Like every extern in this class, this returns an int status and does not throw for a
        /// native failure. A missing DLL or entry point surfaces at call time as
        /// DllNotFoundException or EntryPointNotFoundException from the runtime.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_InitializeTargetManagement", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Initialize();
        /// <summary>
        /// Nothing is marshaled in either direction. Any state this releases lives inside the
        /// native library, since the class keeps no fields of its own.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_UninitializeTargetManagement", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Uninitialize();

        /// <summary>
        /// Both arguments go by address. The native call can write a new pointer into targetIds and
        /// a new number into count, and the marshaler copies both back into the caller's variables
        /// on return.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetTargets", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetTargets(ref IntPtr targetIds, ref uint count);

        /// <summary>
        /// The IntPtr written back is a raw native address. Reading ids out of it takes Marshal
        /// calls, with count as the length.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetConnectedTargets", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetConnectedTargets(ref IntPtr targetIds, ref uint count);

        /// <summary>
        /// targetInfo goes by value as a raw address, so the caller owns and sizes that memory.
        /// size goes by address, so the native call can read it and write a different value back.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetTargetsInfo", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetTargetsInfo(IntPtr targetInfo, ref uint size);
        
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetTargetInfo", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetTargetInfo(uint targetId, IntPtr targetInfo, ref uint size);
        
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_EstablishConnection", CallingConvention = CallingConvention.Cdecl)]
        public static extern int EstablishConnection(uint targetId);

        /// <summary>
        /// The delegate becomes a native function pointer, but that pointer does not keep the
        /// delegate alive. The caller has to hold a reference to it for as long as the native side
        /// may invoke it, or the garbage collector can reclaim it. targetId goes by address here.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_RegisterTargetStatusCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern int RegisterTargetStatusCallback(CalveVia_TargetStatusCallback targetStatusCallback, ref uint targetId);

        /// <summary>
        /// Unregistering takes the id by value, while registering takes it by address.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_UnregisterTargetStatusCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern int UnregisterTargetStatusCallback(uint targetId);

        /// <summary>
        /// The handle comes back through a ref uint, which is 32 bits wide in both 32-bit and
        /// 64-bit processes.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetGatewayHandle", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetGatewayHandle(uint targetId, ref uint gatewayHandle);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetBTILHandle", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetBtilHandle(uint targetId, ref uint btilHandle);
        
        /// <summary>
        /// targetIdentifier is a caller buffer passed as a raw address, and size travels by
        /// address. Turning the bytes into a string is left to the caller.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetTargetUniqueIdentifier", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetTargetUniqueIdentifier(uint targetId, IntPtr targetIdentifier, ref uint size);
        
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetTargetName", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetTargetName(uint targetId, IntPtr targetName, ref uint size);
        
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_ReleaseTarget", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReleaseTarget(uint targetId);

        /// <summary>
        /// Both strings are copied to null-terminated ANSI buffers for the length of the call.
        /// Characters outside the system ANSI code page do not survive that conversion, and a null
        /// string arrives as a null pointer.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_InstallFeature", CallingConvention = CallingConvention.Cdecl)]
        public static extern int InstallFeature(uint targetId, [MarshalAs(UnmanagedType.LPStr)]string featureName, [MarshalAs(UnmanagedType.LPStr)]string collection);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_UninstallFeature", CallingConvention = CallingConvention.Cdecl)]
        public static extern int UninstallFeature(uint targetId, [MarshalAs(UnmanagedType.LPStr)]string featureName, [MarshalAs(UnmanagedType.LPStr)]string collection);
       
        /// <summary>
        /// A ref bool is marshaled as a 4-byte Win32 BOOL by default. The native side writes an
        /// int, and any non-zero value reads back as true.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_IsFeatureInstalled", CallingConvention = CallingConvention.Cdecl)]
        public static extern int IsFeatureInstalled(uint targetId, [MarshalAs(UnmanagedType.LPStr)]string featureName, ref bool isInstalled, [MarshalAs(UnmanagedType.LPStr)]string collection);

        /// <summary>
        /// version is copied to a native ANSI buffer on the way in, filled through the IntPtr
        /// overload (the entry point takes a buffer, not the pointer to one that a marshaled ref
        /// string would be) and copied back as a new string on return. versionSize travels
        /// separately and is not tied to that buffer.
        /// </summary>
        public static int GetFeatureVersion(uint targetId, string featureName, ref string version, ref uint versionSize, string collection)
        {
            // StringToCoTaskMemAnsi allocates the ANSI bytes of version plus one terminator, so a
            // 5-character version gives a 6-byte buffer. That length is the space the native call
            // has to write into. A null version yields IntPtr.Zero.
            IntPtr buffer = Marshal.StringToCoTaskMemAnsi(version);
            try
            {
                // Overload resolution picks the extern GetFeatureVersion below, because buffer is
                // an IntPtr passed without ref. versionSize goes by address and may be changed by
                // the native call.
                int status = GetFeatureVersion(targetId, featureName, buffer, ref versionSize, collection);
                // PtrToStringAnsi reads up to the first zero byte. If the native call wrote
                // nothing, the original text comes back; from IntPtr.Zero it returns null.
                version = Marshal.PtrToStringAnsi(buffer);
                // The status is returned after version has already been overwritten, even when it
                // signals failure. Callers have to check it before relying on version.
                return status;
            }
            finally { Marshal.FreeCoTaskMem(buffer); }
        }

        /// <summary>
        /// No MarshalAs is given and no CharSet is set, so default DllImport string marshaling
        /// applies. That is ANSI, matching the explicit LPStr parameters elsewhere.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetTargetHandleFromName", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CalveVia_GetTargetHandleFromName(string targetName, ref uint targetHandle);
        
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetTargetHandleFromUniqueId", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CalveVia_GetTargetHandleFromUniqueId(string uniqueId, ref uint targetHandle);

        /// <summary>
        /// This binds the same entry point with count as a pointer-sized value. It fills the slot
        /// that the ref overload fills with the address of a uint. The caller passes an address it
        /// owns, or UIntPtr.Zero for a null pointer, which the ref overload cannot produce.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetTargets", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetTargets(ref IntPtr targetIds, UIntPtr count);

        /// <summary>
        /// The native call writes through that address directly. The memory behind it has to stay
        /// valid and hold at least a uint until the call returns.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetConnectedTargets", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetConnectedTargets(ref IntPtr targetIds, UIntPtr count);

        /// <summary>
        /// size is a raw address here too. The caller allocates it, then reads the updated value
        /// back with Marshal calls.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetTargetsInfo", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetTargetsInfo(IntPtr targetInfo, UIntPtr size);

        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetTargetInfo", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetTargetInfo(uint targetId, IntPtr targetInfo, UIntPtr size);

        /// <summary>
        /// IntPtr.Zero passed here reaches the native side as a null targetId pointer. The ref uint
        /// overload can never send that.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_RegisterTargetStatusCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern int RegisterTargetStatusCallback(CalveVia_TargetStatusCallback targetStatusCallback, IntPtr targetId);

        /// <summary>
        /// gatewayHandle is the address the handle is written to. UIntPtr is 8 bytes in a 64-bit
        /// process, but the ref overload shows a uint slot, so the memory it points at is sized for
        /// a uint.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetGatewayHandle", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetGatewayHandle(uint targetId, UIntPtr gatewayHandle);

        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetBTILHandle", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetBtilHandle(uint targetId, UIntPtr btilHandle);

        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetTargetUniqueIdentifier", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetTargetUniqueIdentifier(uint targetId, IntPtr targetIdentifier, UIntPtr size);

        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetTargetName", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetTargetName(uint targetId, IntPtr targetName, UIntPtr size);

        /// <summary>
        /// This overload lets the caller supply the version buffer and its byte size through
        /// versionSize. The ref string overload instead allocates the buffer from its string.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetFeatureVersion", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetFeatureVersion(uint targetId, [MarshalAs(UnmanagedType.LPStr)]string featureName, IntPtr version, ref uint versionSize, [MarshalAs(UnmanagedType.LPStr)]string collection);

        /// <summary>
        /// UnmanagedFunctionPointer sets cdecl for calls from native into managed code, matching
        /// the DllImports. Without it the delegate would use the platform default, which is stdcall
        /// on 32-bit Windows.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CalveVia_TargetStatusCallback(uint targetId);

        //App Engine Remoting API's
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_SendKeyPress", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SendKeyPress(uint targetId, ushort keyCode, uint waitTime);

        /// <summary>
        /// w16Event and w16Param are ushort, so int constants such as EVT_KEY need a cast.
        /// w32ClassId takes a uint class id such as AEECLSID_SICPAPPLET.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_SendBrewEvent", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SendBrewEvent(uint targetId, uint w32ClassId, ushort w16Event, ushort w16Param, uint w32Param);

        /// <summary>
        /// cpszEventString is copied to an ANSI buffer. size is passed separately and is not
        /// derived from the string, so the caller computes it.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_SendBrewStringEvent", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SendBrewStringEvent(uint targetId, uint w32ClassId, ushort w16Event, [MarshalAs(UnmanagedType.LPStr)] string cpszEventString, uint size);

        /// <summary>
        /// SendKeyDown and SendKeyUp take a w32Param where SendKeyPress takes a wait time.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_SendKeyDown", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SendKeyDown(uint targetId, ushort keyCode, uint w32Param);

        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_SendKeyUp", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SendKeyUp(uint targetId, ushort keyCode, uint w32Param);

        // Screen Services
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void OnScreenUpdateAvailable(IntPtr user, uint targetId, uint screenId, IntPtr pBitmapInfo);
        /// <summary>
        /// This callback has to stay referenced for as long as updates may arrive, for the same
        /// reason as the status callback. pUserData is an opaque pointer that the marshaler passes
        /// through unchanged.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_EnableScreenUpdate", CallingConvention = CallingConvention.Cdecl)]
        public static extern int EnableScreenUpdate(uint targetId, OnScreenUpdateAvailable screenUpdateCallback, IntPtr pUserData);
        /// <summary>
        /// pBitmapBuffer and pBitmapInfo are raw caller addresses. Nothing here tells the native
        /// side how large either one is.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetScreenUpdate", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetScreenUpdate(uint targetId, uint screenID, IntPtr pBitmapBuffer, IntPtr pBitmapInfo);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_CancelScreenUpdate", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CancelScreenUpdate(uint targetId, uint screenID);

        /// <summary>
        /// Sequential layout keeps the seven uint fields in declaration order with no gaps, 28
        /// bytes by Marshal.SizeOf. Because this is a class and the externs take IntPtr, it moves
        /// to and from native memory with StructureToPtr and PtrToStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class CalveVia_BitmapInfo
        {
            public uint size;
            public uint width;
            public uint height;
            public uint format;
            public uint pitch;
            public uint rotation;
            public uint byteperpixel;
        };

        //Enhance Logging
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void OnLogDataAvailable(uint targetId, uint messageID, uint messageSize, uint user);

        /// <summary>
        /// pUserData is a uint here, 32 bits in any process. OnLogDataAvailable receives a uint
        /// user in the matching position.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_EnableLogging", CallingConvention = CallingConvention.Cdecl)]
        public static extern int EnableLogging(uint targetId, OnLogDataAvailable logCallback, uint pUserData);
        /// <summary>
        /// logBuffer carries no length. The only size in the logging signatures is the messageSize
        /// argument of OnLogDataAvailable.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetLogMessage", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetLogData(uint targetId, uint msgID, IntPtr logBuffer);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_StopLogging", CallingConvention = CallingConvention.Cdecl)]
        public static extern int StopLogging(uint targetId);
        /// <summary>
        /// Each marshaled delegate instance has its own function pointer. Passing the same instance
        /// that was given to EnableLogging is what makes the two pointers match.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_DeRegisterLogging", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DeRegisterLogging(uint targetId, OnLogDataAvailable logCallback);

        /*
        * Module services
        */
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int CalveVia_ProgressCallback(uint nTargetID, IntPtr pUser, uint nPercentDone, [MarshalAs(UnmanagedType.LPStr)] string cpszMsg);

        /// <summary>
        /// The message pointer is copied into a new managed string on each callback, so that string
        /// stays valid after the callback returns. The callback's int return value goes back to the
        /// native side.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_InstallPackage", CallingConvention = CallingConvention.Cdecl)]
        public static extern int InstallPackage(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string wszPackagePath, int nVolumeId, [MarshalAs(UnmanagedType.LPStr)] string cpszCollection, CalveVia_ProgressCallback pfnProgress, IntPtr pUser);
        /// <summary>
        /// nVolumeId is a signed int here, while the target id is a uint.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_UninstallModule", CallingConvention = CallingConvention.Cdecl)]
        public static extern int UninstallModule(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string moduleName, int nVolumeId, [MarshalAs(UnmanagedType.LPStr)] string cpszCollection, CalveVia_ProgressCallback pfnProgress, IntPtr pUser);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_RegisterMod", CallingConvention = CallingConvention.Cdecl)]
        public static extern int RegisterMod(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszMifPath, [MarshalAs(UnmanagedType.LPStr)]string cpszModPath, [MarshalAs(UnmanagedType.LPStr)]string csCollection);
        /// <summary>
        /// count and size go by address, and the buffer is a raw address the caller allocates.
        /// Reading its contents is left to the caller.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetCollections", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetCollections(uint nTargetID, IntPtr ptCollectionsbuffer_TLV, ref uint count, ref uint size);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetVolumes", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetVolumes(uint nTargetID, IntPtr ptVolumebuffer_TLV, ref uint count, ref uint size);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_ModuleExists", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ModuleExists(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string moduleName, [MarshalAs(UnmanagedType.LPStr)] string cpszCollection, ref bool ret);
        /// <summary>
        /// No managed wrapper exists for this one, unlike GetFeatureVersion. versionNum is a raw
        /// buffer, and size goes by address.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetModVersion", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetModVersion(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string moduleName, [MarshalAs(UnmanagedType.LPStr)] string cpszCollection, IntPtr versionNum, ref uint size);

        /*
        * File System services
        */

        // Apis for File Copying
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_CopyFileFromTarget", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CopyFileFromTarget(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszSourcePath, [MarshalAs(UnmanagedType.LPStr)]string cpszDestPath, bool bOverwrite, CalveVia_ProgressCallback pfnProgress, IntPtr pUser);
        /// <summary>
        /// bOverwrite is marshaled as a 4-byte BOOL. A delegate passed as pfnProgress has to stay
        /// referenced until the call and its callbacks finish.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_CopyFileToTarget", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CopyFileToTarget(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszSourcePath, [MarshalAs(UnmanagedType.LPStr)]string cpszDestPath, bool bOverwrite, CalveVia_ProgressCallback pfnProgress, IntPtr pUser);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_CopyFileWithInTarget", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CopyFileWithInTarget(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszSourcePath, [MarshalAs(UnmanagedType.LPStr)]string cpszDestPath, bool bOverwrite, CalveVia_ProgressCallback pfnProgress, IntPtr pUser);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_MoveFile", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MoveFile(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszSourcePath, [MarshalAs(UnmanagedType.LPStr)]string cpszDestPath, bool bOverwrite, CalveVia_ProgressCallback pfnProgress, IntPtr pUser);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_CopyDirFromTarget", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CopyDirFromTarget(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszSourcePath, [MarshalAs(UnmanagedType.LPStr)]string cpszDestPath, bool bOverwrite, CalveVia_ProgressCallback pfnProgress, IntPtr pUser);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_CopyDirToTarget", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CopyDirToTarget(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszSourcePath, [MarshalAs(UnmanagedType.LPStr)]string cpszDestPath, bool bOverwrite, CalveVia_ProgressCallback pfnProgress, IntPtr pUser);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_CopyDirWithInTarget", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CopyDirWithInTarget(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszSourcePath, [MarshalAs(UnmanagedType.LPStr)]string cpszDestPath, bool bOverwrite, CalveVia_ProgressCallback pfnProgress, IntPtr pUser);
        /// <summary>
        /// This shares its parameter list with the six copy and move calls above, so only the entry
        /// point differs.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_MoveDir", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MoveDir(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszSourcePath, [MarshalAs(UnmanagedType.LPStr)]string cpszDestPath, bool bOverwrite, CalveVia_ProgressCallback pfnProgress, IntPtr pUser);

        // Apis for File and Directory Operations
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_CreateDir", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CreateDir(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszDestPath);
        /// <summary>
        /// bRecursive is marshaled as a 4-byte BOOL, 0 for false and 1 for true.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_DeleteDir", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DeleteDir(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszDestPath, bool bRecursive);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_DeleteFile", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DeleteFile(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszDestPath);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_RenameFile", CallingConvention = CallingConvention.Cdecl)]
        public static extern int RenameFile(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszSourcePath, [MarshalAs(UnmanagedType.LPStr)]string cpszNewPathName);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_RenameDir", CallingConvention = CallingConvention.Cdecl)]
        public static extern int RenameDir(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszSourcePath, [MarshalAs(UnmanagedType.LPStr)]string cpszNewPath);
        /// <summary>
        /// The size comes back in a uint, so it tops out at 4,294,967,295. CalveVia_FileAttributes
        /// carries FileSize as a ulong instead.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetFileSize", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetFileSize(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszDestfilePath, ref uint nFileSize);
        /// <summary>
        /// This has the same 32-bit limit as GetFileSize.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetDirSize", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetDirSize(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszDestDirPath, ref uint nDirSize);

        /// <summary>
        /// Three ulong fields in sequence give 24 bytes by Marshal.SizeOf, with no padding because
        /// each is 8-byte aligned. GetFileAttributes takes only an IntPtr, so the caller allocates
        /// at least that much and marshals through it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class CalveVia_FileAttributes 
        {
            public ulong Flags;
            public ulong FileSize;
            public ulong CreateTime;
        };

        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetFileAttributes", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetFileAttributes(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszDestFilePath, IntPtr pAttributes);
        /// <summary>
        /// ret is written back as a 4-byte BOOL, separately from the returned status.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_FileExists", CallingConvention = CallingConvention.Cdecl)]
        public static extern int FileExists(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszDestFilePath, ref bool ret);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_DirExists", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DirExists(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszDestDirPath, ref bool ret);
        /// <summary>
        /// Three things come back: the buffer contents through DirList_TLV, and BufferSize and
        /// EntryCount through their addresses.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetDirList", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetDirList(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszDestPath, IntPtr DirList_TLV, ref uint BufferSize, ref uint EntryCount);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetEFSInfo", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetEFSInfo(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string cpszDestPath, IntPtr EFSInfo_TLV, ref uint BufferSize, ref uint EntryCount);

        /*
        * Applet management services
        */
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_StartApplet", CallingConvention = CallingConvention.Cdecl)]
        public static extern int StartApplet(uint nTargetID, uint clsID, [MarshalAs(UnmanagedType.LPStr)] string wszArgs, uint flags);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_StopApplet", CallingConvention = CallingConvention.Cdecl)]
        public static extern int StopApplet(uint nTargetID, uint clsID);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_IsAppletRunning", CallingConvention = CallingConvention.Cdecl)]
        public static extern int IsAppletRunning(uint nTargetID, uint clsID, ref bool ret);
        /// <summary>
        /// clsID goes by address here, unlike StopApplet, so the native call can write a class id
        /// back. ResumeApplet takes no class id.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_SuspendApplet", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SuspendApplet(uint nTargetID, ref uint clsID);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_ResumeApplet", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ResumeApplet(uint nTargetID);
        /// <summary>
        /// ProgramHandle is written back by address. StopCSProgram and IsCSProgramRunning take that
        /// handle by value, so it comes from this call first.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_StartCSProgram", CallingConvention = CallingConvention.Cdecl)]
        public static extern int StartCSProgram(uint nTargetID, [MarshalAs(UnmanagedType.LPStr)]string csProgramName, [MarshalAs(UnmanagedType.LPStr)]string wszArgs, ref uint ProgramHandle);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_StopCSProgram", CallingConvention = CallingConvention.Cdecl)]
        public static extern int StopCSProgram(uint nTargetID, uint nProgramHandle);
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_IsCSProgramRunning", CallingConvention = CallingConvention.Cdecl)]
        public static extern int IsCSProgramRunning(uint nTargetID, uint nProgramHandle, ref bool ret);

        /* This function is used for getting the foreground app's CLSID
         * If foreground application is CoreApp value 0 is passed */
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetForegroundAppId", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetForegroundAppId(uint nTargetID, ref uint clsID);

        /// <summary>
        /// Seven uint fields in sequence make 28 bytes. GetRunningAppletInfo takes it only as a raw
        /// IntPtr, so it is marshaled with StructureToPtr and PtrToStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class CalveVia_RunningAppInfo 
        {
            public uint nAppItemState;
            public uint nAppItemStartTime;
            public uint nAppItemModuleId;
            public uint nAppItemHeapUsage;
            public uint nAppItemMaxHeapUsage;
            public uint nAppItemAppInfo;
            public uint nAppItemCurrentRunningAppCLSID;
        }

        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_GetRunningAppletInfo", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetRunningAppletInfo(uint nTargetID, uint clsID, IntPtr AppletInfo);
        /// <summary>
        /// This has the same parameter list as SendBrewEvent but binds a different entry point.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_PostEvent", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PostEvent(uint nTargetID, uint w32ClassId, ushort w16Event, ushort w16Param, uint w32Param);
        /// <summary>
        /// This takes only the target id. As with every extern here, a failure comes back only as
        /// the int status.
        /// </summary>
        [DllImport("CalveVia.dll", EntryPoint = "CalveVia_ResetTarget", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ResetTarget(uint nTargetID);
    }
}
