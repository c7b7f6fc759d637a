/*
 * Gathers in one class the native entry points a mixed managed and native program calls (C
 * runtime, Win32, Winsock, OpenGL and GLU, C++ stream helpers) and the managed helpers built on
 * them. The helpers form four groups. Size-checked allocators serve list, string and vector
 * storage and switch from @new to AllocateAligned at 4096 bytes. Other routines copy points,
 * colors and normals into TriangleFans or Triangles vertex buffers. Single- and double-precision
 * vector and triangle solvers work in degrees. The last group handles module start-up and shutdown
 * through the static fields above: a domain counter, exit lists stored via EncodePointer, a
 * reference-counted lock object behind a GCHandle, and a GCHandle-held message string that each
 * start-up stage overwrites.
 */
using System;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;

using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;

internal unsafe partial class Module1
{
    #region Fields

    /// <summary>
    /// Set to 1 by the first DomainUnload that wins its Interlocked.Exchange, so the app exit
    /// callbacks run at most once per unload even if the event is raised again.
    /// ResetExitHandlerRunning returns it to 0. FixedAddressValueType keeps this field, and each
    /// field below that carries it, at one address for its whole lifetime, so native code can keep
    /// pointers to them.
    /// </summary>
    [FixedAddressValueType]
    internal static int ExitHandlerRunning;
    /// <summary>
    /// Start-up and shutdown progress markers. Each matching Reset* method below puts its own
    /// marker back to NotStarted; nothing in this class advances them.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress InitProgress;
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress ShutdownProgress;
    /// <summary>
    /// Gate for DomainUnload: while this is 0 an unload event does nothing at all, not even
    /// decrement the domain count. ResetExitCallbacks sets it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int HasExitCallbacks;
    /// <summary>
    /// Cleared by ResetCleanupRegistered; no method in this class sets it to true.
    /// </summary>
    [FixedAddressValueType]
    internal static bool IsCleanupRegistered;
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress DllMainProgress;
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress ThreadProgress;
    /// <summary>
    /// End of the used part of the app-domain exit list. _initatexit_app_domain makes it equal to
    /// __onexitbegin_app_domain, and begin equal to end means the list holds no callbacks yet.
    /// </summary>
    [FixedAddressValueType]
    internal static delegate*<void>* __onexitend_app_domain;
    /// <summary>
    /// Raw GCHandle value behind the shared lock. GetLockHandle treats null as "no handle" and
    /// otherwise rebuilds a GCHandle from it; SetLockObject nulls it before storing a new lock
    /// object.
    /// </summary>
    [FixedAddressValueType]
    internal static void* ManagedValueHandle;
    /// <summary>
    /// Reference count for the shared lock object. AddLockReference creates the object and restarts
    /// the count at 0 when no object exists, then increments; RemoveLockReference decrements and
    /// clears the object when the count reaches 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int LockDepth;
    /// <summary>
    /// Capacity of the app-domain exit list in entries. It is set to 32 because the 256-byte buffer
    /// holds 32 function pointers of 8 bytes each.
    /// </summary>
    [FixedAddressValueType]
    internal static ulong __exit_list_size_app_domain;
    /// <summary>
    /// Start of the app-domain exit list, kept in the form returned by EncodePointer, so it has to
    /// pass through DecodePointer before it can be dereferenced.
    /// </summary>
    [FixedAddressValueType]
    internal static delegate*<void>* __onexitbegin_app_domain;

    #endregion

    #region Methods

    /// <summary>
    /// Win32 counterpart of EncodePointer. The exit-list start pointers in this class are stored
    /// encoded and need this call before use.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    public static extern void* DecodePointer(void* _Ptr);

    /// <summary>
    /// _initatexit_m and _initatexit_app_domain pass each newly allocated exit-list buffer through
    /// this before storing it.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern void* EncodePointer(void* _Ptr);

    /// <summary>
    /// Native C runtime routine bound with the Cdecl convention. Like the similar declarations that
    /// follow, it asks the marshaller to save the last Win32 error after each call, so
    /// GetLastError-style checks read this call's error.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _invalid_parameter_noinfo_noreturn();

    /// <summary>
    /// Sized delete: the byte count passed must be the one the block was allocated with, as
    /// DeallocateListNode passes 32 per node and DeallocateItemListNode 48. It carries
    /// MethodImplOptions.Unmanaged and no DllImport, so its body is native code in the same module.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void delete(void* p0, ulong p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void ThrowLengthError(sbyte* p0);

    /// <summary>
    /// Raw byte allocation. The Allocate* helpers below call it only for non-zero sizes under 4096
    /// bytes and hand larger requests to AllocateAligned.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* @new(ulong p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* memmove(void* p0, void* p1, ulong p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DeleteArray(void* p0, ulong p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __std_exception_destroy(__std_exception_data* p0);

    /// <summary>
    /// From here on, the gl and glu declarations expose the fixed-function OpenGL API. Every such
    /// call acts on whichever rendering context is current on the calling thread, so a context has
    /// to be made current with wglMakeCurrent first.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glMaterialfv(uint p0, uint p1, float* p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glColor4f(float p0, float p1, float p2, float p3);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int RegCloseKey(HKEY__* p0);

    /// <summary>
    /// LiveLoaderFreeLibrary calls this to release a module handle.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int FreeLibrary(HINSTANCE__* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int CreateProcessW(char* p0, char* p1, _SECURITY_ATTRIBUTES* p2, _SECURITY_ATTRIBUTES* p3, int p4, uint p5, void* p6, char* p7, _STARTUPINFOW* p8, _PROCESS_INFORMATION* p9);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int atoi(sbyte* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxQueryExceptionSize();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern HINSTANCE__* LoadLibraryW(char* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxDetectRethrow(void* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __CxxUnregisterExceptionObject(void* p0, int p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int CloseHandle(void* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    /// <summary>
    /// Wrapped by lux_sleep, which converts a signed millisecond count to this unsigned parameter.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void ThrowOutOfRange(sbyte* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int RegOpenKeyExW(HKEY__* p0, char* p1, uint p2, uint p3, HKEY__** p4);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int wcstol(char* p0, char** p1, int p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern _iobuf* __acrt_iob_func(uint p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxRegisterExceptionObject(void* p0, void* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int RegQueryValueExW(HKEY__* p0, char* p1, uint* p2, uint* p3, byte* p4, uint* p5);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int _dup2(int p0, int p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* strrchr(sbyte* p0, int p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* strncat(sbyte* p0, sbyte* p1, ulong p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* strchr(sbyte* p0, int p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int _dup(int p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int RegQueryValueExA(HKEY__* p0, sbyte* p1, uint* p2, uint* p3, byte* p4, uint* p5);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern _iobuf* _wfopen(char* p0, char* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int _fileno(_iobuf* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* strncpy(sbyte* p0, sbyte* p1, ulong p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int _setmode(int p0, int p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int MultiByteToWideChar(uint p0, uint p1, sbyte* p2, int p3, char* p4, int p5);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern luxScene_api_file* CreateSceneApiFile(luxScene_api_file* p0, _iobuf* p1, [MarshalAs(UnmanagedType.U1)] bool p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern _iobuf* _fdopen(int p0, sbyte* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int RegOpenKeyExA(HKEY__* p0, sbyte* p1, uint p2, uint p3, HKEY__** p4);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int fclose(_iobuf* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int fflush(_iobuf* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glBegin(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void delete(void* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glTexCoord2f(float p0, float p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glEnd();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glVertex3f(float p0, float p1, float p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glEnable(uint p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glBindTexture(uint p0, uint p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glPixelStorei(uint p0, int p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glBitmap(int p0, int p1, float p2, float p3, float p4, float p5, byte* p6);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glRasterPos2i(int p0, int p1);

    /// <summary>
    /// FontBegin calls this to save the client pixel-store state, and FontEnd restores it with
    /// glPopClientAttrib.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glPushClientAttrib(uint p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glPopClientAttrib();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glRasterPos3f(float p0, float p1, float p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern ulong fread(void* p0, ulong p1, ulong p2, _iobuf* p3);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glTexEnvi(uint p0, uint p1, int p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* NewArray(ulong p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glTexImage2D(uint p0, int p1, int p2, int p3, int p4, int p5, uint p6, uint p7, void* p8);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int fopen_s(_iobuf** p0, sbyte* p1, sbyte* p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glTexParameteri(uint p0, uint p1, int p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glGenTextures(int p0, uint* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern HGLRC__* wglGetCurrentContext();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DeleteArray(void* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern GLUquadric* gluNewQuadric();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glNormalPointer(uint p0, int p1, void* p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glPushMatrix();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern float atanf(float p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glMultMatrixf(float* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glDrawElements(uint p0, int p1, uint p2, void* p3);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glColorPointer(int p0, uint p1, int p2, void* p3);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glRotatef(float p0, float p1, float p2, float p3);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glTranslatef(float p0, float p1, float p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern float acosf(float p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void gluDeleteQuadric(GLUquadric* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern float sqrtf(float p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glMatrixMode(uint p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glDisableClientState(uint p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void gluCylinder(GLUquadric* p0, double p1, double p2, double p3, int p4, int p5);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void gluSphere(GLUquadric* p0, double p1, int p2, int p3);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glVertexPointer(int p0, uint p1, int p2, void* p3);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void gluQuadricOrientation(GLUquadric* p0, uint p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glClear(uint p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void gluDisk(GLUquadric* p0, double p1, double p2, int p3, int p4);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glEnableClientState(uint p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glPopMatrix();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void gluQuadricNormals(GLUquadric* p0, uint p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glPointSize(float p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glPushAttrib(uint p0);

    /// <summary>
    /// CheckError reads one error code through this call and filters it.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint glGetError();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glDepthFunc(uint p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glDisable(uint p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glLoadIdentity();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glColor3f(float p0, float p1, float p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glLineWidth(float p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glFrontFace(uint p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glCullFace(uint p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glPopAttrib();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glPolygonOffset(float p0, float p1);

    /// <summary>
    /// Winsock start-up and clean-up are counted: each successful WSAStartup needs its own
    /// WSACleanup before Winsock is fully released.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int WSACleanup();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glGetIntegerv(uint p0, int* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glOrtho(double p0, double p1, double p2, double p3, double p4, double p5);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glLightModeli(uint p0, int p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern float powf(float p0, float p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern byte* glGetString(uint p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glShadeModel(uint p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glLightfv(uint p0, uint p1, float* p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glClearDepth(double p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glColorMaterial(uint p0, uint p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glGetDoublev(uint p0, double* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern HWND__* GetActiveWindow();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glClearColor(float p0, float p1, float p2, float p3);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glReadBuffer(uint p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glHint(uint p0, uint p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int WSAStartup(ushort p0, WSAData* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glDeleteTextures(int p0, uint* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glMultMatrixd(double* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int _heapchk();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glReadPixels(int p0, int p1, int p2, int p3, uint p4, uint p5, void* p6);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glBlendFunc(uint p0, uint p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int SwapBuffers(HDC__* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* calloc(ulong p0, ulong p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glDepthRange(double p0, double p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int InvalidateRect(HWND__* p0, tagRECT* p1, int p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint glewInit();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int wglMakeCurrent(HDC__* p0, HGLRC__* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int DestroyWindow(HWND__* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern HDC__* GetDC(HWND__* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __std_terminate();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void free(void* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int wglDeleteContext(HGLRC__* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int strcpy_s(sbyte* p0, ulong p1, sbyte* p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint GetLastError();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern HGLRC__* wglCreateContext(HDC__* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int MessageBoxA(HWND__* p0, sbyte* p1, sbyte* p2, uint p3);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern HINSTANCE__* GetModuleHandleA(sbyte* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int ChoosePixelFormat(HDC__* p0, tagPIXELFORMATDESCRIPTOR* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern HWND__* CreateWindowExA(uint p0, sbyte* p1, sbyte* p2, uint p3, int p4, int p5, int p6, int p7, HWND__* p8, HMENU__* p9, HINSTANCE__* p10, void* p11);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern byte* glewGetErrorString(uint p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glViewport(int p0, int p1, int p2, int p3);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern HDC__* GetDCEx(HWND__* p0, HRGN__* p1, uint p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int ReleaseDC(HWND__* p0, HDC__* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* strtok_s(sbyte* p0, sbyte* p1, sbyte** p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int SetPixelFormat(HDC__* p0, int p1, tagPIXELFORMATDESCRIPTOR* p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern ulong GetLocaleIdIndex(std.locale.id* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool CodecvtAlwaysNoconv(std.codecvt_base* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool IosGood(std.ios_base* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool IosFail(std.ios_base* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int IosGetFlags(std.ios_base* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern long IosWidth(std.ios_base* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern long IosWidth(std.ios_base* p0, long p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DestroyIOStream(std.IOStream* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.OutputStream* OutputStreamWriteUInt32(std.OutputStream* p0, uint p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DestroyInputStream(std.InputStream* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern long StreamBufferGetChars(std.StreamBuffer* p0, sbyte* p1, long p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern long StreamBufferPutChars(std.StreamBuffer* p0, sbyte* p1, long p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DestroyStreamBuffer(std.StreamBuffer* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DestroyBasicIos(std.BasicIos* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int CodecvtIn(std.CharCodecvt* p0, _Mbstatet* p1, sbyte* p2, sbyte* p3, sbyte** p4, sbyte* p5, sbyte* p6, sbyte** p7);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int CodecvtOut(std.CharCodecvt* p0, _Mbstatet* p1, sbyte* p2, sbyte* p3, sbyte** p4, sbyte* p5, sbyte* p6, sbyte** p7);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.IOStream* ConstructIOStream(std.IOStream* p0, std.StreamBuffer* p1, int p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.InputStream* ConstructInputStream(std.InputStream* p0, std.StreamBuffer* p1, [MarshalAs(UnmanagedType.U1)] bool p2, int p3);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern long StreamBufferShowMany(std.StreamBuffer* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* StreamBufferGetBegin(std.StreamBuffer* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void StreamBufferSetGet(std.StreamBuffer* p0, sbyte* p1, sbyte* p2, sbyte* p3);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void StreamBufferGetBump(std.StreamBuffer* p0, int p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern long StreamBufferAvailable(std.StreamBuffer* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* StreamBufferGetNext(std.StreamBuffer* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* StreamBufferGetEnd(std.StreamBuffer* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* StreamBufferPutBegin(std.StreamBuffer* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void StreamBufferSetPut(std.StreamBuffer* p0, sbyte* p1, sbyte* p2, sbyte* p3);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void StreamBufferPutBump(std.StreamBuffer* p0, int p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* StreamBufferPutNext(std.StreamBuffer* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* StreamBufferPutEnd(std.StreamBuffer* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* StreamBufferGetIncrement(std.StreamBuffer* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* StreamBufferGetDecrement(std.StreamBuffer* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.BasicIos* ConstructBasicIos(std.BasicIos* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte BasicIosFill(std.BasicIos* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.StreamBuffer* BasicIosRdbuf(std.BasicIos* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void BasicIosSetState(std.BasicIos* p0, int p1, [MarshalAs(UnmanagedType.U1)] bool p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int CodecvtUnshift(std.CharCodecvt* p0, _Mbstatet* p1, sbyte* p2, sbyte* p3, sbyte** p4);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.OutputStream* OutputStreamFlush(std.OutputStream* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void OutputStreamSuffix(std.OutputStream* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void StreamBufferInitPointers(std.StreamBuffer* p0, sbyte** p1, sbyte** p2, int* p3, sbyte** p4, sbyte** p5, int* p6);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void StreamBufferInitPointers(std.StreamBuffer* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void StreamBufferSetGet(std.StreamBuffer* p0, sbyte* p1, sbyte* p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* StreamBufferPutIncrement(std.StreamBuffer* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.locale* StreamBufferGetLocale(std.StreamBuffer* p0, std.locale* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.StreamBuffer* ConstructStreamBuffer(std.StreamBuffer* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.OutputStream* BasicIosTie(std.BasicIos* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int StreamBufferPutChar(std.StreamBuffer* p0, sbyte p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte BasicIosWiden(std.BasicIos* p0, sbyte p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int StreamBufferPeekChar(std.StreamBuffer* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int StreamBufferReadChar(std.StreamBuffer* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern ulong GetCodecvtFacet(std.locale.facet** p0, std.locale* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.OutputStream* OutputStreamPut(std.OutputStream* p0, sbyte p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern long StreamBufferWrite(std.StreamBuffer* p0, sbyte* p1, long p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int StreamBufferSync(std.StreamBuffer* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool InputStreamPrefix(std.InputStream* p0, [MarshalAs(UnmanagedType.U1)] bool p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int _get_stream_buffer_pointers(_iobuf* p0, sbyte*** p1, sbyte*** p2, int** p3);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int _fseeki64(_iobuf* p0, long p1, int p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int fsetpos(_iobuf* p0, long* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int ungetc(int p0, _iobuf* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int setvbuf(_iobuf* p0, sbyte* p1, int p2, ulong p3);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int fgetpos(_iobuf* p0, long* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern ulong fwrite(void* p0, ulong p1, ulong p2, _iobuf* p3);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _lock_file(_iobuf* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _unlock_file(_iobuf* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int fgetc(_iobuf* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern _iobuf* OpenFile(sbyte* p0, int p1, int p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool IsExceptionUncaught();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.locale._Locimp* GetGlobalLocale();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std._Lockit* ConstructLockit(std._Lockit* p0, int p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DestroyLockit(std._Lockit* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int fputc(int p0, _iobuf* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glScalef(float p0, float p1, float p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void glDrawArrays(uint p0, int p1, int p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int strcat_s(sbyte* p0, ulong p1, sbyte* p2);

    /// <summary>
    /// ulGetCWD passes its buffer and length straight to this.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* _getcwd(sbyte* p0, int p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int strncmp(sbyte* p0, sbyte* p1, ulong p2);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int _stat64i32(sbyte* p0, _stat64i32* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int FindClose(void* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int strncpy_s(sbyte* p0, ulong p1, sbyte* p2, ulong p3);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int FindNextFileA(void* p0, _WIN32_FIND_DATAA* p1);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* FindFirstFileA(sbyte* p0, _WIN32_FIND_DATAA* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* _getFiberPtrId();

    /// <summary>
    /// UninitializeNative runs this only when NativeStartupOwned is set, then resets the native
    /// start-up state.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void abort();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void terminate();

    internal static void OrphanAll(std.ContainerBase* container) { }

    internal static void DestroyStringBuffer(std.StringVal._Bxty* buffer) { }

    /// <summary>
    /// Reports a fixed bound of 2^63 − 1 characters whatever allocator is passed.
    /// </summary>
    internal static ulong GetStringMaxSize(std.StringAllocator* allocator) { return 9223372036854775807ul; }

    internal static void* LiveLoaderLoadLibrary(luxKeyShotLiveLoader* loader, sbyte* name)
    {
        return null;
    }

    /// <summary>
    /// Casts the opaque handle back to a module handle and releases it with FreeLibrary; the loader
    /// argument is not read.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool LiveLoaderFreeLibrary(luxKeyShotLiveLoader* loader, void* handle)
    {
        FreeLibrary((HINSTANCE__*)handle);
        return true;
    }

    /// <summary>
    /// Looks up func_name in the module behind handle with GetProcAddress and returns the address
    /// as an untyped pointer. handle has to be a module handle obtained from the system loader,
    /// because it is cast directly to HINSTANCE__*. The loader argument is not read.
    /// </summary>
    internal static void* LiveLoaderGetProcAddress(luxKeyShotLiveLoader* loader, void* handle, sbyte* func_name)
    {
        return (void*)GetProcAddress((HINSTANCE__*)handle, func_name);
    }

    /// <summary>
    /// Tears down the static liveLoader: runs its destructor, frees its 16-byte block, then nulls
    /// the field. A second call therefore finds null and only stores null again.
    /// </summary>
    internal static void lux_free_scene_api_linked()
    {
        if (liveLoader != null)
        {
            // The block is freed through this saved copy after DestroyLiveLoader has run on it.
            // Freeing first would leave the destructor working on released memory.
            luxKeyShotLiveLoader* loader = liveLoader;
            DestroyLiveLoader(liveLoader);
            // 16 has to match the size the loader was allocated with, since this is the sized
            // delete.
            delete((void*)loader, 16ul);
        }

        liveLoader = null;
    }

    /// <summary>
    /// The cast to uint turns negative inputs into very long waits: -1 becomes 4294967295 ms.
    /// </summary>
    internal static void lux_sleep(int ms)
    {
        Sleep((uint)ms);
    }

    /// <summary>
    /// Turns an unchecked list iterator into a checked one by copying its first 8 bytes, the node
    /// pointer, into result. It returns result so calls can be chained.
    /// </summary>
    internal static std.ListIterator* ToListIterator(std.ListUncheckedIterator* source, std.ListIterator* result)
    {
        *(long*)result = *(long*)source;
        return result;
    }

    internal static void ReleaseList(std.ListContainer* list) { }

    /// <summary>
    /// Frees the list's head node. storage doubles as the node allocator, and its first 8 bytes
    /// hold the head-node pointer read here.
    /// </summary>
    internal static void FreeListHeadNode(std.ListStorage* storage)
    {
        DeallocateListNode((std.ListNodeAllocator*)storage, *(std.ListNode**)storage);
    }

    internal static void DestroyWideStringBuffer(std.WideStringVal._Bxty* buffer) { }

    /// <summary>
    /// Only the node pointer is stored; the owning list _Plist is not recorded, so the iterator
    /// cannot later be checked against its list.
    /// </summary>
    internal static std.ListConstIterator* InitListIterator(std.ListConstIterator* iterator, std.ListNode* _Pnode, std.ListData* _Plist)
    {
        *(std.ListNode**)iterator = _Pnode;
        return iterator;
    }

    internal static std.ListNode* AllocateListNodes(std.ListNodeAllocator* allocator, ulong _Count)
    {
        ulong size = _Count * 32ul;
        // 576460752303423487 is ulong.MaxValue / 32. Any larger count would wrap the
        // multiplication to a small size, so the size is forced to ulong.MaxValue and sent to
        // AllocateAligned instead.
        if (576460752303423487ul < _Count)
        {
            size = ulong.MaxValue;
        }
        else if (size < 4096ul)
        {
            // A count of 0 gives size 0 and returns null without allocating; callers must accept a
            // null result for an empty request.
            return (std.ListNode*)(size != 0ul ? @new(size) : null);
        }

        return (std.ListNode*)AllocateAligned(size);
    }

    /// <summary>
    /// Merges two sorted ranges into _Dest using a default less-than comparer. MergeRangesUnchecked
    /// does the work and writes the final insert iterator into result, which is returned for
    /// chaining.
    /// </summary>
    internal static std.ListInsertIterator* MergeRanges(std.ListInsertIterator* result, std.ListIterator _First1, std.ListIterator _Last1, std.ListIterator _First2, std.ListIterator _Last2, std.ListInsertIterator _Dest)
    {
        std.LessComparer comparer = default(std.LessComparer);
        MergeRangesUnchecked(result, _First1, _Last1, _First2, _Last2, _Dest, comparer);
        return result;
    }

    internal static void DeallocateListNode(std.ListNodeAllocator* _Al, std.ListNode* _Ptr)
    {
        // 32 has to equal the per-node size used by AllocateListNodes, since delete here is the
        // sized form.
        delete((void*)_Ptr, 32ul);
    }

    internal static ulong GetWideStringMaxSize(std.WideStringStorage* storage) { return 9223372036854775806ul; }

    internal static char* AllocateWideChars(std.WideCharAllocator* allocator, ulong _Count)
    {
        ulong size = _Count * 2ul;
        if (9223372036854775807ul < _Count)
        {
            size = ulong.MaxValue;
        }
        else if (size < 4096ul)
        {
            return (char*)(size != 0ul ? @new(size) : null);
        }

        return (char*)AllocateAligned(size);
    }

    /// <summary>
    /// Same 8-byte node-pointer copy as ToListIterator, producing a const iterator.
    /// </summary>
    internal static std.ListConstIterator* ToListConstIterator(std.ListIterator* source, std.ListConstIterator* result)
    {
        *(long*)result = *(long*)source;
        return result;
    }

    internal static void InitUncheckedIterator(std.ListUncheckedIterator* iterator, std._Not_a_node_tag tag) { }

    /// <summary>
    /// Frees one explicit node through the allocator view of storage. FreeListHeadNode, by
    /// contrast, reads the head pointer from storage itself.
    /// </summary>
    internal static void FreeListNode(std.ListStorage* storage, std.ListNode* _Pnode)
    {
        DeallocateListNode((std.ListNodeAllocator*)storage, _Pnode);
    }

    internal static void SetLightValue(luxSceneapi_light* light, float value) { }

    /// <summary>
    /// Hands the vector's storage to TidyIntVector for release; the element ranges need no
    /// per-element destruction, as DestroyIntRange is empty.
    /// </summary>
    internal static void DestroyIntVector(std.IntVector* vector)
    {
        TidyIntVector(vector);
    }

    internal static void DestroyFloatVector(std.FloatVector* vector)
    {
        TidyFloatVector(vector);
    }

    internal static void DestroyIntRange(std.IntVector* vector, int* _First, int* _Last) { }

    internal static void DestroyFloatRange(std.FloatVector* vector, float* _First, float* _Last) { }

    /// <summary>
    /// Moves [_First, _Last) into uninitialized memory starting at _Dest, with the vector itself
    /// serving as the allocator.
    /// </summary>
    internal static void MoveIntRange(std.IntVector* vector, int* _First, int* _Last, int* _Dest)
    {
        UninitializedMoveInts(_First, _Last, _Dest, (std.IntAllocator*)vector);
    }

    internal static int* AllocateInts(std.IntAllocator* allocator, ulong _Count)
    {
        ulong size = _Count * 4ul;
        if (4611686018427387903ul < _Count)
        {
            size = ulong.MaxValue;
        }
        else if (size < 4096ul)
        {
            return (int*)(size != 0ul ? @new(size) : null);
        }

        return (int*)AllocateAligned(size);
    }

    /// <summary>
    /// Float counterpart of MoveIntRange, using the vector as its allocator.
    /// </summary>
    internal static void MoveFloatRange(std.FloatVector* vector, float* _First, float* _Last, float* _Dest)
    {
        UninitializedMoveFloats(_First, _Last, _Dest, (std.FloatAllocator*)vector);
    }

    internal static float* AllocateFloats(std.FloatAllocator* allocator, ulong _Count)
    {
        ulong size = _Count * 4ul;
        if (4611686018427387903ul < _Count)
        {
            size = ulong.MaxValue;
        }
        else if (size < 4096ul)
        {
            return (float*)(size != 0ul ? @new(size) : null);
        }

        return (float*)AllocateAligned(size);
    }

    internal static void fntInit()
    {
    }

    internal static int FontLoad(fntBitmapFont* font, sbyte* fname, uint mag, uint min)
    {
        return -1;
    }

    /// <summary>
    /// Saves the client pixel-store state, then sets six pixel-store parameters, the first five to
    /// 0 and the last to 1, ready for bitmap text. FontEnd has to follow to restore the saved
    /// state. The font argument is not read.
    /// </summary>
    internal static void FontBegin(fntBitmapFont* font)
    {
        glPushClientAttrib(1u);
        glPixelStorei(3312u, 0);
        glPixelStorei(3313u, 0);
        glPixelStorei(3314u, 0);
        glPixelStorei(3315u, 0);
        glPixelStorei(3316u, 0);
        glPixelStorei(3317u, 1);
    }

    /// <summary>
    /// Pops the state pushed by FontBegin. Calls have to pair one-to-one with FontBegin, or the
    /// client attribute stack ends up unbalanced for all later code using the same context.
    /// </summary>
    internal static void FontEnd(fntBitmapFont* font)
    {
        glPopClientAttrib();
    }

    /// <summary>
    /// Reads one pending OpenGL error code and returns true for any non-zero code except 1284,
    /// which counts the same as no error. glGetError reports and clears one flag per call, so other
    /// pending errors stay queued for later calls.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CheckError()
    {
        uint error = glGetError();
        return error != 0u && error != 1284u;
    }

    /// <summary>
    /// Stores one polygon as a new fan in fans instead of issuing draw calls. It records where its
    /// vertices start and how many there are, then copies each point with its own color and normal.
    /// normals and colors need at least points.Size entries. Example: with 10 vertices already
    /// stored and 4 points, the fan starts at 10, counts 4, and leaves 14 stored.
    /// </summary>
    internal static void DrawMcnQuads(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals, IwTArray<IwVector3f> colors, TriangleFans fans)
    {
        // The start index is read before any vertex is added, so it names this fan's first vertex.
        // m_startingIndices and m_verticesPerFan grow together, one entry per call, keeping them
        // parallel.
        fans.m_startingIndices.Add(fans.m_vertices.Size);
        uint count = (uint)points.Size;
        fans.m_verticesPerFan.Add((int)count);
        for (uint index = 0u; index < count; index++)
        {
            IwVector3f point = points.GetAt((int)index);
            IwVector3f color = colors.GetAt((int)index);
            IwVector3f normal = normals.GetAt((int)index);
            VertexPCN vertex = new VertexPCN();
            // Each vector is rebuilt from its x, y and z components before it is stored in the
            // vertex.
            vertex.position = new IwVector3f(point.x, point.y, point.z);
            vertex.color = new IwVector3f(color.x, color.y, color.z);
            vertex.normal = new IwVector3f(normal.x, normal.y, normal.z);
            fans.m_vertices.Add(vertex);
        }
    }

    /// <summary>
    /// Same fan bookkeeping as DrawMcnQuads, but every vertex takes g_currentColor instead of a
    /// per-point color, so only points and normals are read.
    /// </summary>
    internal static void DrawMcQuads(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals, TriangleFans fans)
    {
        fans.m_startingIndices.Add(fans.m_vertices.Size);
        uint count = (uint)points.Size;
        fans.m_verticesPerFan.Add((int)count);
        for (uint index = 0u; index < count; index++)
        {
            IwVector3f point = points.GetAt((int)index);
            VertexPCN vertex = new VertexPCN();
            vertex.position = new IwVector3f(point.x, point.y, point.z);
            // The same global color is assigned to every vertex of this fan.
            vertex.color = g_currentColor;
            IwVector3f normal = normals.GetAt((int)index);
            vertex.normal = new IwVector3f(normal.x, normal.y, normal.z);
            fans.m_vertices.Add(vertex);
        }
    }

    internal static std.ItemListIterator* InitItemListIterator(std.ItemListIterator* iterator, std.ItemListNode* _Pnode, std.ItemListData* _Plist)
    {
        *(std.ItemListNode**)iterator = _Pnode;
        return iterator;
    }

    internal static std.ItemListNode* AllocateItemListNodes(std.ItemListNodeAllocator* allocator, ulong _Count)
    {
        ulong size = _Count * 48ul;
        if (384307168202282325ul < _Count)
        {
            size = ulong.MaxValue;
        }
        else if (size < 4096ul)
        {
            return (std.ItemListNode*)(size != 0ul ? @new(size) : null);
        }

        return (std.ItemListNode*)AllocateAligned(size);
    }

    internal static void DeallocateItemListNode(std.ItemListNodeAllocator* _Al, std.ItemListNode* _Ptr)
    {
        delete((void*)_Ptr, 48ul);
    }

    internal static void FreeItemListNode(std.ItemListNodeHolder* holder, std.ItemListNode* _Pnode)
    {
        DeallocateItemListNode((std.ItemListNodeAllocator*)holder, _Pnode);
    }

    internal static void FreeItemListTempNode(std.ItemListTempNode* tempNode, std.ItemListNode* _Newnode)
    {
        DeallocateItemListNode((std.ItemListNodeAllocator*)tempNode, _Newnode);
    }

    /// <summary>
    /// Appends one vertex per point, each with its own color and normal. Unlike the quad variants
    /// it records no start index or count, so the only grouping in tris is the order of m_vertices.
    /// </summary>
    internal static void DrawMcnTris(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals, IwTArray<IwVector3f> colors, Triangles tris)
    {
        for (int index = 0; index < points.Size; index++)
        {
            IwVector3f point = points.GetAt(index);
            IwVector3f color = colors.GetAt(index);
            IwVector3f normal = normals.GetAt(index);
            VertexPCN vertex = new VertexPCN();
            vertex.position = new IwVector3f(point.x, point.y, point.z);
            vertex.color = new IwVector3f(color.x, color.y, color.z);
            vertex.normal = new IwVector3f(normal.x, normal.y, normal.z);
            tris.m_vertices.Add(vertex);
        }
    }

    /// <summary>
    /// Triangle counterpart of DrawMcQuads: plain append of points and normals, with g_currentColor
    /// on every vertex.
    /// </summary>
    internal static void DrawMcTris(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals, Triangles tris)
    {
        for (int index = 0; index < points.Size; index++)
        {
            IwVector3f point = points.GetAt(index);
            VertexPCN vertex = new VertexPCN();
            vertex.position = new IwVector3f(point.x, point.y, point.z);
            vertex.color = g_currentColor;
            IwVector3f normal = normals.GetAt(index);
            vertex.normal = new IwVector3f(normal.x, normal.y, normal.z);
            tris.m_vertices.Add(vertex);
        }
    }

    /// <summary>
    /// Takes the same steps as DrawMcnQuads: one new fan with a per-point color and normal for each
    /// vertex.
    /// </summary>
    internal static void DrawMcrQuads(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals, IwTArray<IwVector3f> colors, TriangleFans fans)
    {
        fans.m_startingIndices.Add(fans.m_vertices.Size);
        uint count = (uint)points.Size;
        fans.m_verticesPerFan.Add((int)count);
        for (uint index = 0u; index < count; index++)
        {
            IwVector3f point = points.GetAt((int)index);
            IwVector3f color = colors.GetAt((int)index);
            IwVector3f normal = normals.GetAt((int)index);
            VertexPCN vertex = new VertexPCN();
            vertex.position = new IwVector3f(point.x, point.y, point.z);
            vertex.color = new IwVector3f(color.x, color.y, color.z);
            vertex.normal = new IwVector3f(normal.x, normal.y, normal.z);
            fans.m_vertices.Add(vertex);
        }
    }

    /// <summary>
    /// Overload without colors; like DrawMcQuads, it gives every vertex g_currentColor.
    /// </summary>
    internal static void DrawMcrQuads(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals, TriangleFans fans)
    {
        fans.m_startingIndices.Add(fans.m_vertices.Size);
        uint count = (uint)points.Size;
        fans.m_verticesPerFan.Add((int)count);
        for (uint index = 0u; index < count; index++)
        {
            IwVector3f point = points.GetAt((int)index);
            VertexPCN vertex = new VertexPCN();
            vertex.position = new IwVector3f(point.x, point.y, point.z);
            vertex.color = g_currentColor;
            IwVector3f normal = normals.GetAt((int)index);
            vertex.normal = new IwVector3f(normal.x, normal.y, normal.z);
            fans.m_vertices.Add(vertex);
        }
    }

    /// <summary>
    /// Maps one set of mode bits to another. Input bit 1 clear gives 4, input bit 2 clear adds 2,
    /// input bit 8 adds 8, and input bit 4 adds 16. Examples: mode 3 gives 0, mode 1 gives 2, mode
    /// 2 gives 4, and mode 0 gives 6. Other input bits are ignored.
    /// </summary>
    internal static int ConvertOpenMode(int _Mode)
    {
        int flags = (_Mode & 1) != 0 ? 0 : 4;
        if ((_Mode & 2) == 0)
        {
            flags = flags | 2;
        }

        if ((_Mode & 8) != 0)
        {
            flags = flags | 8;
        }

        if ((_Mode & 4) != 0)
        {
            flags = flags | 16;
        }
        return flags;
    }

    /// <summary>
    /// Destroys a sentry by destroying its base part, reinterpreting the sentry pointer as its
    /// base.
    /// </summary>
    internal static void DestroySentry(std.InputStream.sentry* sentry)
    {
        DestroySentryBase((std.InputStream._Sentry_base*)sentry);
    }

    /// <summary>
    /// Scales dst in place to unit length by multiplying by 1 / sqrt(x² + y² + z²). Example: (3, 4,
    /// 0) has squared length 25, factor 0.2, result (0.6, 0.8, 0). A zero-length input makes the
    /// factor infinite, so its components become NaN (0 × ∞).
    /// </summary>
    internal static void sgNormaliseVec3(float* dst)
    {
        float lengthSquared = sgScalarProductVec3(dst, dst);
        sgScaleVec3(dst, (float)(1d / (float)System.Math.Sqrt((double)lengthSquared)));
    }

    /// <summary>
    /// Same computation as the in-place version but writes the unit vector into dst and leaves src
    /// unchanged; dst and src may be the same array.
    /// </summary>
    internal static void sgNormaliseVec3(float* dst, float* src)
    {
        float lengthSquared = sgScalarProductVec3(src, src);
        sgScaleVec3(dst, src, (float)(1d / (float)System.Math.Sqrt((double)lengthSquared)));
    }

    /// <summary>
    /// Returns the angle in degrees between two vectors assumed to be unit length, using acos of
    /// their dot product. The clamp keeps rounding such as 1.0000001 inside acos's domain;
    /// 57.295776 converts radians to degrees. Example: (1,0,0) and (0,1,0) give dot 0 and 90°. A
    /// NaN dot product passes through, because both comparisons are false.
    /// </summary>
    internal static float sgAngleBetweenNormalizedVec3(float* v1, float* v2)
    {
        float cosine = sgScalarProductVec3(v1, v2);
        if (cosine >= 1f)
        {
            cosine = 1f;
        }
        else if (cosine <= -1f)
        {
            cosine = -1f;
        }
        return (float)System.Math.Acos((double)cosine) * 57.295776f;
    }

    /// <summary>
    /// Only a classification result of exactly 63 counts as contained and returns 1; every other
    /// value returns 0.
    /// </summary>
    internal static int FrustumContains(sgFrustum* frustum, float* p)
    {
        return FrustumClassify(frustum, p) == 63 ? 1 : 0;
    }

    /// <summary>
    /// Triangle area from angle A, the side b between angles A and C, and angle C, all angles in
    /// degrees. It derives B = 180 − (A + C), finds side a by the law of sines (sin A · b / sin B),
    /// and returns ½ · a · b · sin C. Example: A = C = 60°, b = 2 gives B = 60°, a = 2, area ≈
    /// 1.732. If sin B is exactly 0 (A + C = 180 or 0) the result is 0.
    /// </summary>
    internal static float sgTriangleSolver_ASAtoArea(float angA, float lenB, float angC)
    {
        float sinB = (float)System.Math.Sin((float)(180d - ((double)angA + (double)angC)) * 0.01745329238474369);
        if (sinB == 0f)
        {
            return 0f;
        }

        float lenA = (float)((double)(float)System.Math.Sin(angA * 0.01745329238474369) * (double)lenB / sinB);
        return (float)(lenA * (lenB * 0.5) * (float)System.Math.Sin(angC * 0.01745329238474369));
    }

    /// <summary>
    /// Area from two sides and the included angle in degrees: ½ · a · c · sin B. Example: a = 3, c
    /// = 4, B = 90° gives 6.
    /// </summary>
    internal static float sgTriangleSolver_SAStoArea(float lenA, float angB, float lenC)
    {
        return (float)((float)System.Math.Sin(angB * 0.01745329238474369) * (lenC * 0.5 * lenA));
    }

    /// <summary>
    /// Heron's formula: s = (a + b + c) / 2 and area = sqrt(s(s − a)(s − b)(s − c)). Example: 3, 4,
    /// 5 gives s = 6, product 36, area 6. A product of 0 or less, from degenerate or impossible
    /// sides such as 1, 2, 3, returns 0 instead of taking a square root.
    /// </summary>
    internal static float sgTriangleSolver_SSStoArea(float lenA, float lenB, float lenC)
    {
        float halfPerimeter = (float)(((double)lenA + (double)lenB + lenC) * 0.5);
        float product = (float)(((double)halfPerimeter - (double)lenA) * halfPerimeter * ((double)halfPerimeter - (double)lenB) * ((double)halfPerimeter - (double)lenC));
        if (product <= 0f)
        {
            return 0f;
        }
        return (float)System.Math.Sqrt((double)product);
    }

    /// <summary>
    /// Finds all three angles in degrees from three side lengths; each output pointer may be null
    /// to skip that angle.
    /// </summary>
    internal static void sgTriangleSolver_SSStoAAA(float lenA, float lenB, float lenC, float* angA, float* angB, float* angC)
    {
        float resultA, resultB, resultC;
        int zeroA = lenA == 0f ? 1 : 0;
        int zeroB = lenB == 0f ? 1 : 0;
        int zeroC = lenC == 0f ? 1 : 0;

        // Builds a 3-bit mask of zero-length sides: bit 0 for a, bit 1 for b, bit 2 for c. A
        // single zero side gives 0° opposite it and 90° for the other two (cases 1, 2, 4). Two
        // zero sides give all 0° (cases 3, 5, 6), and all three zero (7) give 60° each.
        switch ((zeroC << 1 | zeroB) << 1 | zeroA)
        {
        // All sides non-zero: law of cosines for each angle. Example: sides 3, 4, 5 give A =
        // acos(32/40) ≈ 36.87°, B = acos(18/30) ≈ 53.13°, C = acos(0) = 90°. Sides that cannot
        // form a triangle, such as 1, 1, 3, push the acos argument outside [−1, 1], and Math.Acos
        // then returns NaN.
        case 0:
            double lenBSquared = (double)lenB * lenB;
            double lenCSquared = (double)lenC * lenC;
            double lenASquared = (double)lenA * lenA;
            resultA = (float)System.Math.Acos((double)(float)((lenCSquared + lenBSquared - lenASquared) / (lenB * 2d * lenC))) * 57.295776f;
            double twiceLenA = lenA * 2d;
            resultB = (float)System.Math.Acos((double)(float)((lenASquared + lenCSquared - lenBSquared) / (lenC * twiceLenA))) * 57.295776f;
            resultC = (float)System.Math.Acos((double)(float)((lenASquared + lenBSquared - lenCSquared) / (lenB * twiceLenA))) * 57.295776f;
            break;
        case 1:
            resultA = 0f;
            resultC = 90f;
            resultB = 90f;
            break;
        case 2:
            resultB = 0f;
            resultC = 90f;
            resultA = 90f;
            break;
        case 3:
        case 5:
        case 6:
            resultC = 0f;
            resultB = 0f;
            resultA = 0f;
            break;
        case 4:
            resultC = 0f;
            resultB = 90f;
            resultA = 90f;
            break;
        default:
            resultC = 60f;
            resultB = 60f;
            resultA = 60f;
            break;
        }
        if (angA != null)
        {
            *angA = resultA;
        }
        if (angB != null)
        {
            *angB = resultB;
        }
        if (angC != null)
        {
            *angC = resultC;
        }
    }

    /// <summary>
    /// Given sides a and c and the included angle B in degrees, finds side b by the law of cosines,
    /// b² = a² + c² − 2ac·cos B. It then passes the three sides to sgTriangleSolver_SSStoAAA for A
    /// and C, with null for B because B is already known. Example: a = 3, c = 4, B = 90° gives b =
    /// 5, A ≈ 36.87°, C ≈ 53.13°.
    /// </summary>
    internal static void sgTriangleSolver_SAStoASA(float lenA, float angB, float lenC, float* angA, float* lenB, float* angC)
    {
        float side;
        float squared = (float)((double)lenC * lenC + (double)lenA * lenA - (float)System.Math.Cos(angB * 0.01745329238474369) * (lenC * 2d * lenA));
        // Rounding can make b² slightly negative when B is near 0 and a ≈ c; clamping to 0 avoids
        // a NaN from the square root.
        if (squared <= 0f)
        {
            side = 0f;
        }
        else
        {
            side = (float)System.Math.Sqrt((double)squared);
        }
        if (lenB != null)
        {
            *lenB = side;
        }
        sgTriangleSolver_SSStoAAA(lenA, side, lenC, angA, null, angC);
    }

    /// <summary>
    /// From angles A and C in degrees and the side b between them, derives B = 180 − (A + C) and
    /// the other sides by the law of sines. Example: A = 30°, C = 90°, b ≈ 1.732 give B = 60°, a ≈
    /// 1, c ≈ 2. Any output pointer may be null.
    /// </summary>
    internal static void sgTriangleSolver_ASAtoSAS(float angA, float lenB, float angC, float* lenA, float* angB, float* lenC)
    {
        float angleB = (float)(180d - ((double)angA + (double)angC));
        if (angB != null)
        {
            *angB = angleB;
        }
        float sinB = (float)System.Math.Sin(angleB * 0.01745329238474369);
        // When sin B is exactly 0 the law of sines would divide by zero, so both sides fall back
        // to half of b.
        if (sinB == 0f)
        {
            if (lenA != null)
            {
                *lenA = lenB * 0.5f;
            }
            if (lenC != null)
            {
                *lenC = lenB * 0.5f;
            }
        }
        else
        {
            if (lenA != null)
            {
                *lenA = (float)((double)(float)System.Math.Sin(angA * 0.01745329238474369) * (double)lenB / sinB);
            }
            if (lenC != null)
            {
                *lenC = (float)((double)(float)System.Math.Sin(angC * 0.01745329238474369) * (double)lenB / sinB);
            }
        }
    }

    /// <summary>
    /// Ambiguous case: from angle B in degrees and sides a and b, finds A, C and side c.
    /// angA_is_obtuse picks between the two solutions of sin A = sin B · a / b. It derives C = 180
    /// − (A + B) and then c by the law of cosines through sgTriangleSolver_SAStoASA. Example: B =
    /// 30°, a = b = 1 give A = 30°, C = 120°, c ≈ 1.732; with the obtuse flag, A = 150° and C = 0,
    /// so c = 0.
    /// </summary>
    internal static void sgTriangleSolver_ASStoSAA(float angB, float lenA, float lenB, int angA_is_obtuse, float* lenC, float* angA, float* angC)
    {
        float acuteA;
        // b = 0 would divide by zero, so A is taken as 0° instead. If sin B · a / b exceeds 1, no
        // triangle exists and Math.Asin returns NaN, which then flows into every output.
        if (lenB == 0f)
        {
            acuteA = 0f;
        }
        else
        {
            acuteA = (float)System.Math.Asin((double)(float)((double)(float)System.Math.Sin(angB * 0.01745329238474369) * (double)lenA / lenB)) * 57.295776f;
        }
        float angleA = acuteA;
        if (angA_is_obtuse != 0)
        {
            angleA = (float)(180d - acuteA);
        }
        if (angA != null)
        {
            *angA = angleA;
        }
        float angleC = (float)(180d - ((double)angleA + (double)angB));
        if (angC != null)
        {
            *angC = angleC;
        }
        sgTriangleSolver_SAStoASA(lenA, angleC, lenB, null, lenC, null);
    }

    /// <summary>
    /// From side a and angles B and A in degrees, derives C = 180 − (A + B). It then reuses
    /// sgTriangleSolver_ASAtoSAS with C, a and B, since a lies between angles B and C. The solver's
    /// two side outputs are routed to c and b. Example: a = 1, A = 30°, B = 90° give C = 60°, c ≈
    /// 1.732, b = 2.
    /// </summary>
    internal static void sgTriangleSolver_SAAtoASS(float lenA, float angB, float angA, float* angC, float* lenB, float* lenC)
    {
        float angleC = (float)(180d - ((double)angB + (double)angA));
        if (angC != null)
        {
            *angC = angleC;
        }
        sgTriangleSolver_ASAtoSAS(angleC, lenA, angB, lenC, null, lenB);
    }

    /// <summary>
    /// Double-precision normalisation through sgdLengthVec3. A zero vector gives scale 1/0 = +∞ and
    /// NaN components, as in the float version.
    /// </summary>
    internal static void sgdNormaliseVec3(double* dst)
    {
        double length = sgdLengthVec3(dst);
        double scale = 1.0 / length;
        sgdScaleVec3(dst, scale);
    }

    /// <summary>
    /// Double-precision twin of the float FrustumContains: contained only when the classification
    /// is exactly 63.
    /// </summary>
    internal static int FrustumContains(sgdFrustum* frustum, double* p)
    {
        return FrustumClassify(frustum, p) == 63 ? 1 : 0;
    }

    /// <summary>
    /// Double-precision version of sgTriangleSolver_ASAtoArea, converting degrees with the
    /// full-precision pi/180 and returning 0 when sin B is exactly 0.
    /// </summary>
    internal static double sgdTriangleSolver_ASAtoArea(double angA, double lenB, double angC)
    {
        double sinB = System.Math.Sin((180.0 - (angA + angC)) * 0.017453292519943295);
        if (sinB == 0.0)
        {
            return 0.0;
        }

        double sinA = System.Math.Sin(angA * 0.017453292519943295);
        double lenA = (sinA * lenB) / sinB;
        return (lenA * (lenB * 0.5) * System.Math.Sin(angC * 0.017453292519943295));
    }

    /// <summary>
    /// Double-precision ½ · a · c · sin B.
    /// </summary>
    internal static double sgdTriangleSolver_SAStoArea(double lenA, double angB, double lenC)
    {
        return (System.Math.Sin(angB * 0.017453292519943295) * (lenC * 0.5 * lenA));
    }

    /// <summary>
    /// Double-precision Heron's formula, returning 0 for degenerate or impossible sides.
    /// </summary>
    internal static double sgdTriangleSolver_SSStoArea(double lenA, double lenB, double lenC)
    {
        double halfPerimeter = ((lenA + lenB) + lenC) * 0.5;
        double product = ((halfPerimeter - lenA) * halfPerimeter) * (halfPerimeter - lenB) * (halfPerimeter - lenC);
        if (product <= 0.0)
        {
            return 0.0;
        }
        return System.Math.Sqrt(product);
    }

    /// <summary>
    /// Double-precision version of sgTriangleSolver_SSStoAAA: the same zero-side mask and
    /// fallbacks, and the law of cosines when all sides are non-zero.
    /// </summary>
    internal static void sgdTriangleSolver_SSStoAAA(double lenA, double lenB, double lenC, double* angA, double* angB, double* angC)
    {
        double resultA, resultB, resultC;
        int zeroA = lenA == 0.0 ? 1 : 0;
        int zeroB = lenB == 0.0 ? 1 : 0;
        int zeroC = lenC == 0.0 ? 1 : 0;

        switch ((zeroC << 1 | zeroB) << 1 | zeroA)
        {
        case 0:
            double lenBSquared = lenB * lenB;
            double lenCSquared = lenC * lenC;
            double lenASquared = lenA * lenA;
            resultA = System.Math.Acos((lenCSquared + lenBSquared - lenASquared) / (lenB * 2.0 * lenC)) * 57.29577951308232;
            double twiceLenA = lenA * 2.0;
            resultB = System.Math.Acos((lenASquared + lenCSquared - lenBSquared) / (twiceLenA * lenC)) * 57.29577951308232;
            resultC = System.Math.Acos((lenASquared + lenBSquared - lenCSquared) / (twiceLenA * lenB)) * 57.29577951308232;
            break;
        case 1:
            resultA = 0.0;
            resultC = 90.0;
            resultB = 90.0;
            break;
        case 2:
            resultB = 0.0;
            resultC = 90.0;
            resultA = 90.0;
            break;
        case 3:
        case 5:
        case 6:
            resultC = 0.0;
            resultB = 0.0;
            resultA = 0.0;
            break;
        case 4:
            resultC = 0.0;
            resultB = 90.0;
            resultA = 90.0;
            break;
        default:
            resultC = 60.0;
            resultB = 60.0;
            resultA = 60.0;
            break;
        }

        if (angA != null)
        {
            *angA = resultA;
        }
        if (angB != null)
        {
            *angB = resultB;
        }
        if (angC != null)
        {
            *angC = resultC;
        }
    }

    /// <summary>
    /// Double-precision version of sgTriangleSolver_SAStoASA, clamping a negative b² to 0 before
    /// the square root.
    /// </summary>
    internal static void sgdTriangleSolver_SAStoASA(double lenA, double angB, double lenC, double* angA, double* lenB, double* angC)
    {
        double side;
        double squared = lenA * lenA + lenC * lenC - System.Math.Cos(angB * 0.017453292519943295) * (lenC * 2.0 * lenA);
        if (squared <= 0.0)
        {
            side = 0.0;
        }
        else
        {
            side = System.Math.Sqrt(squared);
        }
        if (lenB != null)
        {
            *lenB = side;
        }
        sgdTriangleSolver_SSStoAAA(lenA, side, lenC, angA, null, angC);
    }

    /// <summary>
    /// Double-precision version of sgTriangleSolver_ASAtoSAS, with the same half-of-b fallback when
    /// sin B is exactly 0.
    /// </summary>
    internal static void sgdTriangleSolver_ASAtoSAS(double angA, double lenB, double angC, double* lenA, double* angB, double* lenC)
    {
        double angleB = 180.0 - (angA + angC);
        if (angB != null)
        {
            *angB = angleB;
        }
        double sinB = System.Math.Sin(angleB * 0.017453292519943295);
        if (sinB == 0.0)
        {
            if (lenA != null)
            {
                *lenA = lenB * 0.5;
            }
            if (lenC != null)
            {
                *lenC = lenB * 0.5;
            }
        }
        else
        {
            if (lenA != null)
            {
                *lenA = System.Math.Sin(angA * 0.017453292519943295) * lenB / sinB;
            }
            if (lenC != null)
            {
                *lenC = System.Math.Sin(angC * 0.017453292519943295) * lenB / sinB;
            }
        }
    }

    /// <summary>
    /// Double-precision version of sgTriangleSolver_ASStoSAA; angA_is_obtuse chooses 180 − A over
    /// the acute solution.
    /// </summary>
    internal static void sgdTriangleSolver_ASStoSAA(double angB, double lenA, double lenB, int angA_is_obtuse, double* lenC, double* angA, double* angC)
    {
        double acuteA;
        if (lenB == 0.0)
        {
            acuteA = 0.0;
        }
        else
        {
            acuteA = System.Math.Asin(System.Math.Sin(angB * 0.017453292519943295) * lenA / lenB) * 57.29577951308232;
        }
        double angleA = acuteA;
        if (angA_is_obtuse != 0)
        {
            angleA = 180.0 - acuteA;
        }
        if (angA != null)
        {
            *angA = angleA;
        }
        double angleC = 180.0 - (angleA + angB);
        if (angC != null)
        {
            *angC = angleC;
        }
        sgdTriangleSolver_SAStoASA(lenA, angleC, lenB, null, lenC, null);
    }

    /// <summary>
    /// Double-precision version of sgTriangleSolver_SAAtoASS, routing through
    /// sgdTriangleSolver_ASAtoSAS in the same argument order.
    /// </summary>
    internal static void sgdTriangleSolver_SAAtoASS(double lenA, double angB, double angA, double* angC, double* lenB, double* lenC)
    {
        double angleC = 180.0 - (angB + angA);
        if (angC != null)
        {
            *angC = angleC;
        }
        sgdTriangleSolver_ASAtoSAS(angleC, lenA, angB, lenC, null, lenB);
    }

    internal static void ulInit()
    {
    }

    /// <summary>
    /// Writes the current working directory into result, up to maxlength bytes, and returns
    /// _getcwd's result, which is null when the call fails.
    /// </summary>
    internal static sbyte* ulGetCWD(sbyte* result, int maxlength)
    {
        return _getcwd(result, maxlength);
    }

    internal static void ulSetError(ulSeverity severity, sbyte* fmt)
    {
    }

    #region Support

    /// <summary>
    /// Wraps the exception that stopped the load together with a later one raised during cleanup,
    /// so neither is lost; Cleanup uses it when its own teardown throws.
    /// </summary>
    internal static void ThrowNestedModuleLoadException(System.Exception innerException, System.Exception nestedException)
    {
        throw new CrtImplementationDetails.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    /// <summary>
    /// Raises a module-load failure carrying only the given message.
    /// </summary>
    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage);
    }

    /// <summary>
    /// Raises a module-load failure with the stage message and the exception that caused it;
    /// Initialize passes the message read from its root string.
    /// </summary>
    internal static void ThrowModuleLoadException(string errorMessage, System.Exception innerException)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// Adds handler to the module uninitializer's list; RegisterUnloadEvents uses it to hook
    /// DomainUnload.
    /// </summary>
    internal static void RegisterModuleUninitializer(System.EventHandler handler)
    {
        CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    /// <summary>
    /// True only when the stored native DLL entry reason is above 1; 0 and 1 report false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        return __scrt_native_dllmain_reason > 1u;
    }

    [SecuritySafeCritical]
    internal static int _init_pointers(void* cookie)
    {
        GC.KeepAlive((object)int.MaxValue);
        return 0;
    }

    /// <summary>
    /// Start-up work is needed when the default domain is not yet initialized. It is also needed
    /// when native start-up is pending, native initialization has not run, and the native state is
    /// still uninitialized.
    /// </summary>
    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        return IsDefaultDomain() && !DomainInitialized
            || IsNativeStartupPending() && !NativeInitialized && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDefaultDomainInitialized()
    {
        return DefaultDomainInitialized;
    }

    /// <summary>
    /// Each Reset* helper below returns one start-up or shutdown field to its initial value; none
    /// of them takes the lock or touches the domain count.
    /// </summary>
    internal static void ResetExitCallbacks()
    {
        HasExitCallbacks = 0;
    }

    internal static void ResetExitHandlerRunning()
    {
        ExitHandlerRunning = 0;
    }

    internal static void ResetCleanupRegistered()
    {
        IsCleanupRegistered = false;
    }

    internal static void ResetDllMainProgress()
    {
        DllMainProgress = CrtImplementationDetails.Progress.NotStarted;
    }

    internal static void ResetInitProgress()
    {
        InitProgress = CrtImplementationDetails.Progress.NotStarted;
    }

    internal static void ResetThreadProgress()
    {
        ThreadProgress = CrtImplementationDetails.Progress.NotStarted;
    }

    internal static void ResetShutdownProgress()
    {
        ShutdownProgress = CrtImplementationDetails.Progress.NotStarted;
    }

    /// <summary>
    /// The stage message is stored before DoInitializeDefaultAppDomain runs, so if that call
    /// throws, the message Initialize reports names this stage.
    /// </summary>
    [SecuritySafeCritical]
    internal static void InitializeDefaultAppDomain(CrtImplementationDetails.LanguageSupport* support)
    {
        SetRootString((StringGcRoot*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        DoInitializeDefaultAppDomain();
    }

    /// <summary>
    /// Stores its stage message first, then subscribes DomainUnload through the module
    /// uninitializer so exit callbacks run when the domain goes away.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void RegisterUnloadEvents(CrtImplementationDetails.LanguageSupport* support)
    {
        SetRootString((StringGcRoot*)support, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(new System.EventHandler(DomainUnload));
    }

    /// <summary>
    /// Runs the app exit callbacks; DomainUnload and Cleanup both call it after decrementing
    /// ActiveDomainCount.
    /// </summary>
    [SecurityCritical]
    internal static void RunAppExitCallbacks()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Shuts native state down in order. It runs the exit callbacks, marks the domain
    /// uninitialized, and only if this module owns native start-up, calls _cexit and resets the
    /// native state and ownership flag. Last it clears NativeInitialized. It always returns 0 and
    /// ignores cookie.
    /// </summary>
    [SecurityCritical]
    internal static int UninitializeNative(void* cookie)
    {
        _exit_callback();

        DomainInitialized = false;

        if (NativeStartupOwned)
        {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            NativeStartupOwned = false;
        }

        NativeInitialized = false;

        return 0;
    }

    /// <summary>
    /// Runs on domain unload. When exit callbacks exist and no handler has started yet, it
    /// decrements the live domain count and runs the callbacks. The default domain is torn down
    /// only when this was the last domain.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    [SecurityCritical]
    internal static void DomainUnload(object A_0, System.EventArgs A_1)
    {
        // HasExitCallbacks is checked first, so the flag is not taken when there is nothing to
        // run. Interlocked.Exchange returns the old value, so only the first caller sees 0 and
        // goes on; later calls see 1 and skip.
        if (HasExitCallbacks != 0 && Interlocked.Exchange(ref ExitHandlerRunning, 1) == 0)
        {
            // Only the decrement that brings the count to 0 leads to UninitializeDefaultDomain,
            // and only after this domain's callbacks have run.
            bool isLastDomain = Interlocked.Decrement(ref ActiveDomainCount) == 0;
            RunAppExitCallbacks();

            if (isLastDomain)
            {
                UninitializeDefaultDomain();
            }
        }
    }

    /// <summary>
    /// Undoes a partly completed Initialize: same decrement, callbacks and last-domain teardown as
    /// DomainUnload, without the once-only flag. Initialize calls it only after its count increment
    /// succeeded, so the decrement here balances that increment.
    /// </summary>
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal static void Cleanup(CrtImplementationDetails.LanguageSupport* support, System.Exception innerException)
    {
        try
        {
            bool isLastDomain = Interlocked.Decrement(ref ActiveDomainCount) == 0;
            RunAppExitCallbacks();
            if (isLastDomain)
            {
                UninitializeDefaultDomain();
            }
        }
        catch (Exception exception)
        {
            // A failure while cleaning up is combined with the original load failure instead of
            // replacing it.
            ThrowNestedModuleLoadException(innerException, exception);
        }
    }

    /// <summary>
    /// Treats support as a StringGcRoot and allocates its GCHandle; SetRootString, GetRootString
    /// and FreeRootString on the same support are valid only after this call.
    /// </summary>
    [SecurityCritical]
    internal static CrtImplementationDetails.LanguageSupport* ConstructLanguageSupport(CrtImplementationDetails.LanguageSupport* support)
    {
        CreateRootString((StringGcRoot*)support);

        return support;
    }

    /// <summary>
    /// Releases the string handle created by ConstructLanguageSupport; no root-string call may
    /// follow on this support.
    /// </summary>
    [SecurityCritical]
    internal static void DestroyLanguageSupport(CrtImplementationDetails.LanguageSupport* support)
    {
        FreeRootString((StringGcRoot*)support);
    }

    /// <summary>
    /// Loads the module's language support. It stores a default failure message, counts this domain
    /// as active, then runs InitializeLanguageSupport. On any exception it undoes the count if it
    /// was taken and rethrows as a module-load failure carrying the last stored stage message.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void Initialize(CrtImplementationDetails.LanguageSupport* support)
    {
        bool countIncremented = false;
        // Prepares the constrained region so the runtime readies the code it contains before the
        // region is entered.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetRootString((StringGcRoot*)support, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            // The empty try with the increment in its finally uses the rule that a finally in a
            // constrained region is not cut short by a thread abort. The count increment and
            // countIncremented = true therefore happen together or not at all.
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref ActiveDomainCount);
                countIncremented = true;
            }
            InitializeLanguageSupport(support);
        }
        catch (Exception exception)
        {
            // Cleanup decrements the count, so it runs only if the increment happened; otherwise
            // the count would drop below its true value.
            if (countIncremented)
            {
                Cleanup(support, exception);
            }
            // Reads whichever stage message was stored last, including ones that later stages
            // wrote over the initial one.
            ThrowModuleLoadException(GetRootString((StringGcRoot*)support), exception);
        }
    }

    /// <summary>
    /// The first 8 bytes of root hold a GCHandle value whose target is returned as a string. A
    /// non-string target makes the cast throw InvalidCastException. Once FreeRootString has zeroed
    /// the slot, the conversion to GCHandle throws InvalidOperationException.
    /// </summary>
    [SecuritySafeCritical]
    internal static string GetRootString(StringGcRoot* root)
    {
        IntPtr pointer = new IntPtr(*(long*)root);
        GCHandle handle = (GCHandle)pointer;
        return (string)handle.Target;
    }

    /// <summary>
    /// Replaces the handle's target in place. The handle value stored in root does not change, so
    /// nothing is written back.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static StringGcRoot* SetRootString(StringGcRoot* root, string t)
    {
        IntPtr pointer = new IntPtr(*(long*)root);
        GCHandle handle = (GCHandle)pointer;
        handle.Target = t;
        return root;
    }

    /// <summary>
    /// Frees the handle, then zeroes the slot, so the root no longer holds the released handle
    /// value.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void FreeRootString(StringGcRoot* root)
    {
        IntPtr pointer = new IntPtr(*(long*)root);
        GCHandle handle = (GCHandle)pointer;
        handle.Free();
        *(long*)root = 0;
    }

    /// <summary>
    /// Allocates a normal-strength GCHandle with a null target and stores its value in the first 8
    /// bytes of root; later calls set the string through SetRootString.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static StringGcRoot* CreateRootString(StringGcRoot* root)
    {
        IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
        *(void**)root = pointer.ToPointer();
        return root;
    }

    /// <summary>
    /// Rebuilds the GCHandle from ManagedValueHandle and returns it boxed, or null when no handle
    /// is stored.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static System.ValueType GetLockHandle()
    {
        if (ManagedValueHandle != null)
        {
            IntPtr pointer = new IntPtr(ManagedValueHandle);
            return (ValueType)GCHandle.FromIntPtr(pointer);
        }
        return null;
    }

    /// <summary>
    /// Clears the stored handle pointer, then hands value to StoreLockObject.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void SetLockObject(object value)
    {
        ManagedValueHandle = null;
        StoreLockObject(value);
    }

    /// <summary>
    /// The lock counts as ready exactly when GetLockObject returns non-null.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockInitialized()
    {
        return GetLockObject() != null;
    }

    /// <summary>
    /// Creates the lock object on the first reference and counts each call. Example: two calls
    /// leave LockDepth at 2 with one shared object.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void AddLockReference()
    {
        if (!IsLockInitialized())
        {
            SetLockObject(new object());
            LockDepth = 0;
        }
        LockDepth = LockDepth + 1;
    }

    /// <summary>
    /// Calls must balance AddLockReference one-to-one. Two adds then two removes move the depth 1,
    /// 2, 1, 0, and ClearLockObject runs only at the final 0.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void RemoveLockReference()
    {
        LockDepth = LockDepth + -1;
        if (LockDepth == 0)
        {
            ClearLockObject();
        }
    }

    /// <summary>
    /// Blocks on the shared lock object. Monitor.Enter throws ArgumentNullException if no object
    /// exists, so callers that cannot be sure use TryEnterLock.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void EnterLock()
    {
        Monitor.Enter(GetLockObject());
    }

    /// <summary>
    /// Must run on the thread that entered the lock; Monitor.Exit throws
    /// SynchronizationLockException otherwise.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ExitLock()
    {
        Monitor.Exit(GetLockObject());
    }

    /// <summary>
    /// Enters the lock only when the lock object exists and reports whether it did, so a false
    /// result needs no matching exit.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterLock()
    {
        bool entered = false;
        if (IsLockInitialized())
        {
            EnterLock();
            entered = true;
        }
        return entered;
    }

    /// <summary>
    /// Exits only when the lock object exists and reports whether it did.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryExitLock()
    {
        bool exited = false;
        if (IsLockInitialized())
        {
            ExitLock();
            exited = true;
        }
        return exited;
    }

    /// <summary>
    /// Adds a lock reference and reports whether a lock object is now available; each true result
    /// should be matched by ReleaseLock.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool InitializeLock()
    {
        AddLockReference();
        return IsLockInitialized();
    }

    /// <summary>
    /// Drops one reference taken by InitializeLock; the last release clears the lock object.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ReleaseLock()
    {
        RemoveLockReference();
    }

    /// <summary>
    /// Sets up the module exit list and returns 1 on success, 0 if no lock object could be
    /// obtained. The 256-byte buffer holds 32 function pointers of 8 bytes, its start is stored
    /// encoded, and the end pointer equals the start so the list starts empty.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static int _initatexit_m()
    {
        int result = 0;
        if (InitializeLock())
        {
            // Marshal.AllocHGlobal throws OutOfMemoryException when it cannot allocate, instead of
            // returning a zero pointer.
            IntPtr buffer = Marshal.AllocHGlobal(256);
            __onexitbegin_m = (delegate*<void>*)EncodePointer(buffer.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size_m = 32ul;
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Same setup as _initatexit_m for the app-domain list, but it returns 1 whether or not a lock
    /// object was obtained; the list fields are set only in the success branch.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static int _initatexit_app_domain()
    {
        if (InitializeLock())
        {
            IntPtr buffer = Marshal.AllocHGlobal(256);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(buffer.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32ul;
        }
        return 1;
    }

    /// <summary>
    /// Adds ProcessExitCallback to the module exit list through _atexit_m, which expects
    /// _initatexit_m to have set the list up.
    /// </summary>
    internal static void RegisterProcessExitCallback()
    {
        _atexit_m(&ProcessExitCallback);
    }

    /// <summary>
    /// Returns the handle of the module that defines ThisModule, used by ResolveFunctionPointer to
    /// look up method tokens.
    /// </summary>
    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// Treats the given pointer value as a metadata method token and resolves it in this module. It
    /// then returns the method's native entry point as a callable pointer; a value that is not a
    /// valid token in this module makes ResolveMethodHandle throw.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        ModuleHandle module = GetThisModuleHandle();
        RuntimeMethodHandle method = module.ResolveMethodHandle((int)(nint)methodToken);

        IntPtr pointer = method.GetFunctionPointer();
        return (delegate*<void*>)pointer.ToPointer();
    }

    #endregion
    #endregion
}
