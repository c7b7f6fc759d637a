/*
 * Connects managed code to native runtime code through native entry point declarations, small
 * helpers that read and write raw memory layouts, texture and color helpers, and per-domain
 * startup and shutdown bookkeeping. Startup goes through Initialize. It counts the domain, stores
 * a failure message in a handle slot that later stages overwrite, and turns any exception into a
 * ModuleLoadException carrying the last stored message. Shutdown goes through OnDomainUnload,
 * Cleanup or OnNativeExit, which act on the same counter and flags. _initatexit_m and
 * _initatexit_app_domain each take a reference on a counted lock object before allocating an exit
 * list held as an encoded pointer.
 */
#define TRACE

using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using c;
using std;

internal unsafe partial class Module1
{
	/// <summary>
	/// FixedAddressValueType keeps each of these statics at one address for its whole lifetime, so
	/// native code can keep raw pointers to them. This field counts InitializeLock calls not yet
	/// matched by UninitializeLock, and AddLockReference resets it to 0 whenever it creates a fresh
	/// lock object.
	/// </summary>
	[FixedAddressValueType]
	internal static int lockRefCount;

	/// <summary>
	/// Raw GCHandle value for the lock object, or null. GetLockHandle rebuilds a GCHandle from it,
	/// and SetLockObject clears it before storing a new object.
	/// </summary>
	[FixedAddressValueType]
	internal static void* lockHandle;

	/// <summary>
	/// End of the domain exit list. _initatexit_app_domain sets it equal to
	/// __onexitbegin_app_domain, so no entries lie between the two at first.
	/// </summary>
	[FixedAddressValueType]
	internal static delegate*<void>* __onexitend_app_domain;

	/// <summary>
	/// Capacity of the domain exit list in entries. It is set to 32 because the 256-byte block
	/// holds 32 entries at 8 bytes each.
	/// </summary>
	[FixedAddressValueType]
	internal static ulong __exit_list_size_app_domain;

	/// <summary>
	/// Start of the domain exit list, stored as an EncodePointer result. It has to go back through
	/// DecodePointer before it is dereferenced.
	/// </summary>
	[FixedAddressValueType]
	internal static delegate*<void>* __onexitbegin_app_domain;

	/// <summary>
	/// Set to 1 by the first OnDomainUnload call through Interlocked.Exchange, which makes later
	/// calls skip their work; ResetUnloadStarted puts it back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int unloadStarted;

	/// <summary>
	/// The four Progress fields are written in this class only by their matching Reset methods,
	/// each of which sets Progress.NotStarted.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress nativeProgress;

	[FixedAddressValueType]
	internal static Progress processProgress;

	/// <summary>
	/// OnDomainUnload does nothing while this is 0; ResetDomainInitialized sets it back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int domainInitialized;

	[FixedAddressValueType]
	internal static bool nativeStarted;

	[FixedAddressValueType]
	internal static Progress vtableProgress;

	[FixedAddressValueType]
	internal static Progress domainProgress;

	/// <summary>
	/// Reverses EncodePointer. The exit-list pointers in this class are stored encoded and are
	/// unusable until decoded.
	/// </summary>
	[DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void* DecodePointer(void* _Ptr);

	[DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
	[SecurityCritical]
	[SuppressUnmanagedCodeSecurity]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	public static extern void* EncodePointer(void* _Ptr);

	/// <summary>
	/// The native entry points declared like this use the C calling convention. Because of
	/// SetLastError, the runtime saves the thread's last Win32 error after each call, and
	/// Marshal.GetLastWin32Error can read it.
	/// </summary>
	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern _Locinfo* atn(_Locinfo* p0, sbyte* p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void ato(_Locinfo* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern _Collvec* atp(_Locinfo* p0, _Collvec* p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern locale.facet* atq(locale.facet* p0, ulong p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void atr(locale.facet* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool ats(codecvt_base* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool att(bo* p0, short p1, sbyte p2);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern sbyte atu(bo* p0, sbyte p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern ulong atv(locale.facet** p0, locale* p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool atw(ios_base* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool atx(ios_base* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool aty(ios_base* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool atz(ios_base* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int aua(ios_base* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern long aub(ios_base* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern long aub(ios_base* p0, long p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern locale* auc(ios_base* p0, locale* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool aud(int p0, int* p1, int* p2);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern sbyte* aue(cr* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern ce* aug(ce* p0, double* p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern ce* aug(ce* p0, int* p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void auh(ce* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern long aui(ct* p0, sbyte* p1, long p2);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern long auj(ct* p0, sbyte* p1, long p2);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void auk(ct* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void aul(cw* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool aum(ap p0, ap p1, bs* p2, co* p3, regex_constants.match_flag_type p4, ap p5);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int aun(cq* p0, _Mbstatet* p1, sbyte* p2, sbyte* p3, sbyte** p4, sbyte* p5, sbyte* p6, sbyte** p7);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int auo(cq* p0, _Mbstatet* p1, sbyte* p2, sbyte* p3, sbyte** p4, sbyte* p5, sbyte* p6, sbyte** p7);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern cd* aup(cd* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern cd* auq(cd* p0, sbyte p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern ce* aur(ce* p0, ct* p1, [MarshalAs(UnmanagedType.U1)] bool p2, int p3);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern long aus(ct* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern sbyte* aut(ct* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void auu(ct* p0, sbyte* p1, sbyte* p2, sbyte* p3);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void auv(ct* p0, int p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern long auw(ct* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern sbyte* aux(ct* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern sbyte* auy(ct* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern sbyte* auz(ct* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void ava(ct* p0, sbyte* p1, sbyte* p2, sbyte* p3);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void avb(ct* p0, int p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern sbyte* avc(ct* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern sbyte* avd(ct* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern sbyte* ave(ct* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern sbyte* avf(ct* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern long avg(ct* p0, sbyte* p1, long p2);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int avh(ct* p0, sbyte p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int avi(ct* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int avj(ct* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern cw* avk(cw* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern sbyte avl(cw* p0, sbyte p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern sbyte avm(cw* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern ct* avn(cw* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void avo(cw* p0, int p1, [MarshalAs(UnmanagedType.U1)] bool p2);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern ulong avp(locale.facet** p0, locale* p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int avq(cq* p0, _Mbstatet* p1, sbyte* p2, sbyte* p3, sbyte** p4);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void avr(cd* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool avs(ce* p0, [MarshalAs(UnmanagedType.U1)] bool p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void avt(ct* p0, sbyte** p1, sbyte** p2, int* p3, sbyte** p4, sbyte** p5, int* p6);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void avt(ct* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void auu(ct* p0, sbyte* p1, sbyte* p2);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int avu(ct* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern locale* avv(ct* p0, locale* p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern ct* avw(ct* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern cd* avx(cw* p0);

	/// <summary>
	/// Under Winsock rules, each successful WSAStartup call needs one matching WSACleanup call.
	/// </summary>
	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int WSACleanup();

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern luxQuery_api* lux_get_query_api(int p0, int p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int _get_stream_buffer_pointers(_iobuf* p0, sbyte*** p1, sbyte*** p2, int** p3);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void* __std_find_first_of_trivial_1(void* p0, void* p1, void* p2, void* p3);

	/// <summary>
	/// Takes a 64-bit offset, so positions past 2 GB can be reached; p2 is the seek origin.
	/// </summary>
	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int _fseeki64(_iobuf* p0, long p1, int p2);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern float powf(float p0, float p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern ulong fread(void* p0, ulong p1, ulong p2, _iobuf* p3);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void* __RTtypeid(void* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern float fminf(float p0, float p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int fsetpos(_iobuf* p0, long* p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern sbyte* strchr(sbyte* p0, int p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int isspace(int p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern float fmaxf(float p0, float p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern sbyte* strstr(sbyte* p0, sbyte* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern luxSceneapi_light* avy(luxSceneapi_light* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool avz(luxSceneapi_light* p0, int p1, sbyte* p2, int p3);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void awa(luxSceneapi_light* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void awb(luxSceneapi_light* p0, int p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern luxScene_api* awc(luxSceneapi_light* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int ungetc(int p0, _iobuf* p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void free(void* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int __CxxQueryExceptionSize();

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int setvbuf(_iobuf* p0, sbyte* p1, int p2, ulong p3);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void glGetDoublev(uint p0, double* p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int fgetpos(_iobuf* p0, long* p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int strtol(sbyte* p0, sbyte** p1, int p2);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern double fmin(double p0, double p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int __CxxDetectRethrow(void* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void __CxxUnregisterExceptionObject(void* p0, int p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int* _errno();

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern ulong fwrite(void* p0, ulong p1, ulong p2, _iobuf* p3);

	/// <summary>
	/// p0 is the requested Winsock version and p1 receives the implementation details; a return of
	/// 0 means success.
	/// </summary>
	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int WSAStartup(ushort p0, WSAData* p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int _Strcoll(sbyte* p0, sbyte* p1, sbyte* p2, sbyte* p3, _Collvec* p4);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _lock_file(_iobuf* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _unlock_file(_iobuf* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern float sqrtf(float p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void Sleep(uint p0);

	/// <summary>
	/// Sized deallocation: the size argument must equal the size the block was allocated with, as
	/// FreeNode does with its fixed sizes.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void delete(void* p0, ulong p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int fgetc(_iobuf* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int __std_type_info_compare(__std_type_info_data* p0, __std_type_info_data* p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void* __std_search_1(void* p0, void* p1, void* p2, ulong p3);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void* realloc(void* p0, ulong p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern double fmax(double p0, double p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void awd(sbyte* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern _iobuf* awe(sbyte* p0, int p1, int p2);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void awf(regex_constants.error_type p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void awg(sbyte* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void awh(sbyte* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void awi();

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool awj();

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern locale._Locimp* awk([MarshalAs(UnmanagedType.U1)] bool p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern locale._Locimp* awl();

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern _Lockit* awm(_Lockit* p0, int p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void awn(_Lockit* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int fclose(_iobuf* p0);

	/// <summary>
	/// The @ prefix lets the C# keyword new serve as the method name; it allocates p0 bytes.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void* @new(ulong p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int fflush(_iobuf* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern ulong _Strxfrm(sbyte* p0, sbyte* p1, sbyte* p2, sbyte* p3, _Collvec* p4);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _invoke_watson(char* _Expression, char* _FunctionName, char* _FileName, uint _LineNo, ulong _Reserved);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void* __std_find_trivial_1(void* p0, void* p1, byte p2);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern ulong __std_regex_transform_primary_char(sbyte* p0, sbyte* p1, sbyte* p2, sbyte* p3, _Collvec* p4);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int __CxxRegisterExceptionObject(void* p0, void* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int lux_launch_keyshot(bp* p0, int p1, int p2, [MarshalAs(UnmanagedType.U1)] bool p3, int p4, int p5);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void* memmove(void* p0, void* p1, ulong p2);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int fputc(int p0, _iobuf* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void awo(void* p0, ulong p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void __std_exception_destroy(__std_exception_data* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void* malloc(ulong p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void** __current_exception_context();

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void terminate();

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void** __current_exception();

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void* _getFiberPtrId();

	/// <summary>
	/// Runs C runtime exit processing without ending the process; OnNativeExit calls it only when
	/// yy is set.
	/// </summary>
	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _cexit();

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void abort();

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void __security_init_cookie();

	/// <summary>
	/// Moves *_Ptr forward to the next multiple of _Bound and shrinks *_Space by the padding, but
	/// only when _Size bytes still fit afterwards. The mask arithmetic works only when _Bound is a
	/// power of two.
	/// </summary>
	internal static void* AlignPointer(ulong _Bound, ulong _Size, void** _Ptr, ulong* _Space)
	{
		// Low bits give the misalignment: with _Bound 8 and *_Ptr 0x1003, 7 & 0x1003 is 3, so the
		// padding becomes 8 - 3 = 5 and the result is 0x1008.
		ulong offset = _Bound - 1 & (ulong)(*(long*)_Ptr);
		if (offset != 0L)
		{
			offset = _Bound - offset;
		}
		// The space is checked against the padding first, so the subtraction in the second test
		// cannot wrap below zero.
		if ((ulong)(*(long*)_Space) >= offset && (ulong)(*(long*)_Space - (long)offset) >= _Size)
		{
			*(long*)_Ptr = (long)(*(long*)_Ptr) + (long)offset;
			*(long*)_Space = (long)(*(long*)_Space) - (long)offset;
			return *_Ptr;
		}
		// When the request does not fit, null is returned and neither *_Ptr nor *_Space is
		// changed.
		return null;
	}

	/// <summary>
	/// Keeps only the flags set in both arguments; for example, 0b0110 and 0b0011 give 0b0010.
	/// </summary>
	internal static regex_constants.match_flag_type IntersectFlags(regex_constants.match_flag_type _Left, regex_constants.match_flag_type _Right)
	{
		return _Left & _Right;
	}

	/// <summary>
	/// Converts one character to its digit value in the given base, or returns -1. Base 8 takes
	/// only '0' to '7', other bases take '0' to '9', and base 16 also takes 'a' to 'f' and 'A' to
	/// 'F' in either case.
	/// </summary>
	internal static int DigitValue(bq* _this, sbyte _Ch, int _Base)
	{
		if (_Base != 8)
		{
			// For bases other than 8, such as base 10, any decimal digit is accepted, e.g. '7'
			// (55) gives 55 - 48 = 7.
			if (48 <= _Ch && _Ch <= 57)
			{
				return _Ch - 48;
			}
		}
		else if ((uint)(_Ch - 48) <= 7u)
		{
			return _Ch - 48;
		}
		// Any non-digit in a base other than 16 ends here, as does '8' or '9' in base 8, because
		// the octal test failed.
		if (_Base != 16)
		{
			return -1;
		}
		// The unsigned cast turns characters below 'a' into huge values, so one comparison checks
		// both ends of 'a' to 'f'.
		if ((uint)(_Ch - 97) <= 5u)
		{
			// 'a' is 97, so 97 - 87 = 10, and 'c' (99) gives 12.
			return _Ch - 87;
		}
		if ((uint)(_Ch - 65) <= 5u)
		{
			// 'A' is 65, so 65 - 55 = 10, and 'F' (70) gives 15.
			return _Ch - 55;
		}
		return -1;
	}

	/// <summary>
	/// Polls in two phases, sleeping msWait milliseconds between tries, and returns true only when
	/// KeyShotCanBeginQuery succeeds within tries attempts. The worst-case wait is about 2 × tries
	/// × msWait milliseconds.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool WaitForKeyShot(int tries, int msWait)
	{
		int connectAttempts = 0;
		if (0 < tries)
		{
			// The first phase polls abq up to tries times. Running out of attempts does not end
			// the method; control still moves on to the query phase.
			while (!abq())
			{
				Sleep((uint)msWait);
				connectAttempts++;
				if (connectAttempts >= tries)
				{
					break;
				}
			}
		}
		int queryAttempts = 0;
		// A tries value of zero or less returns false at once, without sleeping or calling
		// KeyShotCanBeginQuery.
		if (0 >= tries)
		{
			return false;
		}
		while (true)
		{
			// The query phase has its own counter, so it gets the full tries budget whatever the
			// first phase used.
			while (!Teltazo.KeyShot.KeyShotInterface.KeyShotCanBeginQuery())
			{
				Sleep((uint)msWait);
				queryAttempts++;
				if (queryAttempts >= tries)
				{
					// After tries failed checks the method gives up, e.g. tries 3 and msWait 100
					// gives up after about 300 ms in this phase.
					return false;
				}
			}
			// Reached as soon as a check succeeds, and leaves the outer loop so the method returns
			// true.
			break;
		}
		return true;
	}

	/// <summary>
	/// Both arguments are the same address, reinterpreted as two pointer types.
	/// </summary>
	internal static void ReleaseContainer(bu* self)
	{
		agb((cz*)self, (dq*)self);
	}

	/// <summary>
	/// Writes one timestamped line to the trace listeners and to a log file. Failures in either
	/// sink are swallowed, so logging cannot raise an exception into the caller.
	/// </summary>
	internal static void WriteNativeLog(string message)
	{
		// The line is the fixed bracketed prefix, the current UTC time in round-trip "O" format, a
		// space, and then the message.
		string text = $"{"[KeyShot native] " + DateTime.UtcNow.ToString("O")} {message}";
		try
		{
			// Trace.WriteLine is compiled only when TRACE is defined, which is why the file starts
			// with #define TRACE.
			Trace.WriteLine(text);
		}
		catch (Exception)
		{
		}
		try
		{
			// The log folder lives under the user's local application data folder, so no elevated
			// rights are needed to write it.
			string logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Luxion\\KeyShot\\logs");
			// CreateDirectory does nothing if the folder already exists, so it is safe to call on
			// every write.
			Directory.CreateDirectory(logDirectory);
			string path = Path.Combine(logDirectory, "vpga_livelink.log");
			string contents = text + "\r\n";
			// Every call opens, appends to and closes the file; the encoding writes no byte-order
			// mark, and the CRLF ending keeps one record per line.
			File.AppendAllText(path, contents, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Logs whether a texture node was accepted, together with the file's existence, size and
	/// last-write time, then returns accepted unchanged, so a caller can write return
	/// LogTextureNode(..., ok).
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool LogTextureNode(string material, string slot, string path, int nodeId, [MarshalAs(UnmanagedType.U1)] bool accepted)
	{
		try
		{
			// A null, empty or malformed path makes FileInfo throw; the catch below then drops the
			// record, and the method still returns accepted.
			FileInfo fileInfo = new FileInfo(path);
			// CR and LF become spaces and double quotes become single quotes in material and path,
			// so each record stays on one line and the quoted fields stay delimited. A null
			// material throws here and no record is written.
			WriteNativeLog(string.Format("TEXTURE {0} material=\"{1}\" slot={2} nodeId={3} path=\"{4}\" exists={5} bytes={6} modifiedUtc={7}", new object[8]
			{
				accepted ? "node-accepted" : "node-rejected",
				material.Replace("\r", " ").Replace("\n", " ").Replace("\"", "'"),
				slot,
				nodeId,
				path.Replace("\r", " ").Replace("\n", " ").Replace("\"", "'"),
				fileInfo.Exists,
				fileInfo.Exists ? fileInfo.Length : (-1L),
				fileInfo.Exists ? fileInfo.LastWriteTimeUtc.ToString("O") : "missing"
			}));
		}
		catch (Exception)
		{
		}
		// The return value depends only on accepted, never on whether logging succeeded.
		return accepted;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasPath(string path)
	{
		// A null path counts as length 0, so both null and "" give false.
		return (path?.Length ?? 0) > 0;
	}

	internal static string GetTextureFileName(Teltazo.SolidsSharp.Core.IwTextureMap texture)
	{
		// A null texture gives null instead of throwing.
		return texture?.FileName;
	}

	/// <summary>
	/// Copies the string into unmanaged memory as ANSI text. Null and empty strings both give null,
	/// so callers must not read a null result as an empty native string.
	/// </summary>
	internal static sbyte* ToAnsi(string value)
	{
		if ((value?.Length ?? 0) <= 0)
		{
			return null;
		}
		// The block comes from the HGlobal heap and belongs to the caller until FreeAnsi releases
		// it.
		return (sbyte*)(void*)Marshal.StringToHGlobalAnsi(value);
	}

	internal static void FreeAnsi(sbyte* value)
	{
		// Null is skipped, so a null result from ToAnsi can be passed back without a check.
		if (value != null)
		{
			Marshal.FreeHGlobal((nint)value);
		}
	}

	/// <summary>
	/// Clamps each channel to [0, 1] and then squares it; for example, x = 0.5 becomes 0.25, 1.4
	/// becomes 1, and -0.2 becomes 0.
	/// </summary>
	internal static Teltazo.SolidsSharp.Core.IwVector3f ToLinearColor(Teltazo.SolidsSharp.Core.IwVector3f color)
	{
		// fmaxf runs first and lifts negatives to 0, then fminf caps at 1. A NaN channel ends as 0
		// because fmaxf returns its non-NaN operand.
		color.x = fminf(1f, fmaxf(0f, color.x));
		color.y = fminf(1f, fmaxf(0f, color.y));
		color.z = fminf(1f, fmaxf(0f, color.z));
		// Squaring happens after clamping, so every result stays inside [0, 1].
		color.x = powf(color.x, 2f);
		color.y = powf(color.y, 2f);
		color.z = powf(color.z, 2f);
		return color;
	}

	/// <summary>
	/// Same clamp as ToLinearColor but with doubles and no squaring; 1.7 gives 1 and NaN gives 0.
	/// </summary>
	internal static float Clamp01(double value)
	{
		return (float)fmin(1.0, fmax(0.0, value));
	}

	/// <summary>
	/// Narrows a double vector to float after clamping each component to [0, 1]. Unlike
	/// ToLinearColor, the values are not squared.
	/// </summary>
	internal static Teltazo.SolidsSharp.Core.IwVector3f ClampColor(Teltazo.SolidsSharp.Core.IwVector3d color)
	{
		return new Teltazo.SolidsSharp.Core.IwVector3f
		{
			x = (float)fmin(1.0, fmax(0.0, color.x)),
			y = (float)fmin(1.0, fmax(0.0, color.y)),
			z = (float)fmin(1.0, fmax(0.0, color.z))
		};
	}

	internal static void ReleaseContainer(bx* self)
	{
		afz((db*)self, (dm*)self);
	}

	internal static void ReleaseContainer(cf* self)
	{
		agm(self);
	}

	internal static void ReleaseContainer(ck* self)
	{
		agp(self);
	}

	/// <summary>
	/// The first 8 bytes of self hold a GCHandle turned into an integer by AllocHandle; this reads
	/// the string stored as that handle's target.
	/// </summary>
	[SecuritySafeCritical]
	internal static string GetHandleString(cm* self)
	{
		// If FreeHandle has already zeroed the slot, GCHandle.FromIntPtr receives zero and throws
		// InvalidOperationException.
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(long*)self));
		return (string)handle.Target;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static cm* SetHandleString(cm* self, string t)
	{
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(long*)self));
		// Replaces the target in place. The handle value stored at self does not change, so
		// earlier readers of the slot see the new string.
		handle.Target = t;
		return self;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void FreeHandle(cm* self)
	{
		// Frees the handle and then zeroes the slot, so a later Get or Set on this slot throws
		// instead of using a freed handle.
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(long*)self));
		handle.Free();
		*(long*)self = 0L;
	}

	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal static cm* AllocHandle(cm* self)
	{
		*(long*)self = (long)GCHandle.ToIntPtr(GCHandle.Alloc(null));
		return self;
	}

	internal static void ReleaseContainer(bw* self)
	{
		ags(self);
	}

	internal static void ReleaseContainer(cn* self)
	{
		agt(self);
	}

	internal static void DestroyTrivial(dc* self)
	{
	}

	internal static void DestroyTrivial(dd* self)
	{
	}

	/// <summary>
	/// Stores only the node pointer in the first word of self; the list pointer is not recorded.
	/// </summary>
	internal static dt* InitIterator(dt* self, da* _Pnode, db* _Plist)
	{
		*(long*)self = (long)_Pnode;
		return self;
	}

	internal static cl* InitIterator(cl* self, cy* _Pnode, cz* _Plist)
	{
		*(long*)self = (long)_Pnode;
		return self;
	}

	internal static void DestroyTrivial(df._Bxty* self)
	{
	}

	internal static void DestroyTrivial(dg._Bxty* self)
	{
	}

	/// <summary>
	/// The stored byte pointer is the value that NotEqual compares and Increment advances.
	/// </summary>
	internal static ap* InitIterator(ap* self, sbyte* _Parg, _Container_base0* _Pstring)
	{
		*(long*)self = (long)_Parg;
		return self;
	}

	/// <summary>
	/// The size passed to delete must equal the node's allocated size, which is 40 bytes here and
	/// 32 bytes in the overload below.
	/// </summary>
	internal static void FreeNode(dm* _Al, da* _Ptr)
	{
		delete(_Ptr, 40uL);
	}

	internal static void FreeNode(dq* _Al, cy* _Ptr)
	{
		delete(_Ptr, 32uL);
	}

	internal static char* AllocateWideBuffer(dj* _Al, ulong* _Capacity)
	{
		(*(long*)_Capacity)++;
		ulong count = (ulong)(*(long*)_Capacity);
		// Limiting count to 2^63 - 1 makes count * 2 fit in a ulong without wrapping.
		if (count > 9223372036854775807uL)
		{
			aaa();
		}
		// Each wide char takes 2 bytes.
		ulong bytes = count * 2;
		void* value;
		if (bytes != 0L)
		{
			// Requests of 4096 bytes or more go through alo, smaller ones through @new.
			value = ((bytes >= 4096) ? alo(bytes) : @new(bytes));
		}
		else
		{
			// Zero bytes happens only when the increment wrapped a capacity of ulong.MaxValue to
			// 0, and the result is then null.
			value = null;
		}
		(*(long*)_Capacity)--;
		// The capacity was decremented just above, so *_Capacity holds the caller's original value
		// again.
		return (char*)value;
	}

	internal static void ReleaseState(ed* self)
	{
		akr((ej*)self);
	}

	internal static void ReleaseState(ea* self)
	{
		aks((ek*)self);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsEmpty(co* self)
	{
		// The first word of self holds the root pointer; zero means no root.
		return *(long*)self == 0L;
	}

	internal static _Root_node* GetRoot(co* self)
	{
		// Returns the same first word that IsEmpty tests, reinterpreted as a root node pointer.
		return (_Root_node*)(*(long*)self);
	}

	internal static void ReleaseNodes(em* self)
	{
		anw((fg*)self);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NotEqual(ap* self, ap* _Right)
	{
		// Compares the stored addresses only, not the bytes they point to.
		return *(long*)self != *(long*)_Right;
	}

	/// <summary>
	/// Advances the stored byte pointer by one byte and returns self, so calls can be chained.
	/// </summary>
	internal static ap* Increment(ap* self)
	{
		(*(long*)self)++;
		return self;
	}

	internal static void ReleaseState(en* self)
	{
		aks((ek*)self);
	}

	internal static void ReleaseState(eo* self)
	{
		akr((ej*)self);
	}

	internal static void ConstructFrom(bn* _Obj, bn* self)
	{
		aem(_Obj, self);
	}

	/// <summary>
	/// Carves _Size elements of 24 bytes each from a caller-supplied buffer aligned to 8, and falls
	/// back to amp when the buffer is too small. A _Size of 0 returns without touching the buffer.
	/// </summary>
	internal static void AllocateFromStack(eg* self, void** _Stack_buf, ulong* _Stack_size, ulong _Size)
	{
		if (_Size == 0L)
		{
			return;
		}
		// Example: _Size 3 needs 72 bytes.
		ulong bytes = _Size * 24;
		// With the buffer at 0x105 and 100 bytes free, 0x105 & 7 is 5, so the padding is 8 - 5 =
		// 3.
		ulong padding = (ulong)(*(long*)_Stack_buf) & 7uL;
		if (padding != 0L)
		{
			padding = 8 - padding;
		}
		// Continuing the example, 100 is at least 3 and 97 is at least 72, so the buffer moves to
		// 0x108 with 97 bytes left.
		if ((ulong)(*(long*)_Stack_size) >= padding && (ulong)(*(long*)_Stack_size - (long)padding) >= bytes)
		{
			*(long*)_Stack_buf = (long)(*(long*)_Stack_buf) + (long)padding;
			*(long*)_Stack_size = (long)(*(long*)_Stack_size) - (long)padding;
			// A null buffer has zero padding and leaves its values unchanged, then falls through
			// to amp.
			if (*(long*)_Stack_buf != 0L)
			{
				// amq receives the aligned address; the buffer then advances past the 72 bytes, to
				// 0x150 with 25 bytes left in the example.
				amq(self, *_Stack_buf, _Size);
				*(long*)_Stack_buf = (long)(*(long*)_Stack_buf) + (long)bytes;
				*(long*)_Stack_size = (long)(*(long*)_Stack_size) - (long)bytes;
				return;
			}
		}
		// Reached when the buffer is too small or null; the buffer values keep any padding already
		// applied.
		amp(self, _Size);
	}

	/// <summary>
	/// Same procedure as the 24-byte overload, with 16-byte elements and amu or amt in place of amq
	/// or amp.
	/// </summary>
	internal static void AllocateFromStack(ei* self, void** _Stack_buf, ulong* _Stack_size, ulong _Size)
	{
		if (_Size == 0L)
		{
			return;
		}
		ulong bytes = _Size * 16;
		ulong padding = (ulong)(*(long*)_Stack_buf) & 7uL;
		if (padding != 0L)
		{
			padding = 8 - padding;
		}
		if ((ulong)(*(long*)_Stack_size) >= padding && (ulong)(*(long*)_Stack_size - (long)padding) >= bytes)
		{
			*(long*)_Stack_buf = (long)(*(long*)_Stack_buf) + (long)padding;
			*(long*)_Stack_size = (long)(*(long*)_Stack_size) - (long)padding;
			if (*(long*)_Stack_buf != 0L)
			{
				amu(self, *_Stack_buf, _Size);
				*(long*)_Stack_buf = (long)(*(long*)_Stack_buf) + (long)bytes;
				*(long*)_Stack_size = (long)(*(long*)_Stack_size) - (long)bytes;
				return;
			}
		}
		amt(self, _Size);
	}

	internal static sbyte* FindByte(sbyte* _First, sbyte* _Last, sbyte* _Val)
	{
		// Passes the raw byte pattern, so a negative sbyte such as -1 is searched for as 255.
		byte value = (byte)(*_Val);
		return (sbyte*)__std_find_trivial_1(_First, _Last, value);
	}

	internal static _Node_base* BeginGroup(ep* self)
	{
		return amm(self, _Node_type._N_group);
	}

	internal static void ReleaseNodes(fg* self)
	{
		anw(self);
	}

	internal static ev* CopyRange(ev* _First, ev* _Last, ev* _Dest)
	{
		_Dest = apd(_First, _Last, _Dest);
		return _Dest;
	}

	internal static ulong* CopyRange(ulong* _First, ulong* _Last, ulong* _Dest)
	{
		_Dest = ape(_First, _Last, _Dest);
		return _Dest;
	}

	internal static void ThrowRegexError(dw* _this, regex_constants.error_type error)
	{
		awf(error);
	}

	internal static void DestroyTrivial(fo* self)
	{
	}

	internal static void DestroyTrivial(fn* self)
	{
	}

	internal static void DestroyTrivial(fm* self)
	{
	}

	internal static void DestroyTrivial(fl* self)
	{
	}

	internal static void DestroyTrivial(fk* self)
	{
	}

	internal static void DestroyTrivial(fr* self)
	{
	}

	internal static uint* CopyRange(uint* _First, uint* _Last, uint* _Dest)
	{
		return aqz(_First, _Last, _Dest);
	}

	internal static void DestroyTrivial(fx* self)
	{
	}

	/// <summary>
	/// free(null) does nothing under the C standard, so a null pointer is allowed.
	/// </summary>
	internal static void FreeMemory(void* _Ptr)
	{
		free(_Ptr);
	}

	internal static void RegisterAtExit()
	{
		_atexit_m(&aro);
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static ValueType GetLockHandle()
	{
		// Returns the handle boxed as a ValueType, or null while no handle has been stored.
		if (lockHandle != null)
		{
			return GCHandle.FromIntPtr(new IntPtr(lockHandle));
		}
		return null;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void SetLockObject(object value)
	{
		// lockHandle is cleared before art stores the new object, so GetLockHandle cannot return
		// the earlier handle.
		lockHandle = null;
		art(value);
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasLock()
	{
		// The lock counts as present exactly when aru returns a non-null object.
		return aru() != null;
	}

	/// <summary>
	/// On the first reference, creates a new lock object and restarts the count at 0 before
	/// incrementing; for example, a first call leaves lockRefCount at 1.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void AddLockReference()
	{
		if (!HasLock())
		{
			SetLockObject(new object());
			lockRefCount = 0;
		}
		lockRefCount++;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void RemoveLockReference()
	{
		// Calls must pair with AddLockReference; arv runs only when the count lands exactly on 0.
		lockRefCount--;
		if (lockRefCount == 0)
		{
			arv();
		}
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void EnterLock()
	{
		// Monitor.Enter throws ArgumentNullException if aru returns null, so use TryEnterLock when
		// the lock may not exist yet.
		Monitor.Enter(aru());
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void ExitLock()
	{
		// Must run on the thread that entered, or Monitor.Exit throws
		// SynchronizationLockException.
		Monitor.Exit(aru());
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryEnterLock()
	{
		bool result = false;
		// Enters only when a lock object exists; the result tells the caller whether TryExitLock
		// will have a matching exit.
		if (HasLock())
		{
			EnterLock();
			result = true;
		}
		return result;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryExitLock()
	{
		// Exits only when a lock object exists, mirroring TryEnterLock.
		bool result = false;
		if (HasLock())
		{
			ExitLock();
			result = true;
		}
		return result;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool InitializeLock()
	{
		// Adds a reference, which creates the lock object if needed, then reports whether a lock
		// object is now present.
		AddLockReference();
		return HasLock();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void UninitializeLock()
	{
		// Every successful InitializeLock call needs one call here for the count to return to 0.
		RemoveLockReference();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static int _initatexit_m()
	{
		int result = 0;
		// The exit list is set up only when the lock is present; otherwise the method returns 0.
		if (InitializeLock() == true)
		{
			// The 256-byte block is encoded before it is stored, and yn gets the same encoded
			// value.
			yj = (delegate*<void>*)EncodePointer(Marshal.AllocHGlobal(256).ToPointer());
			yn = yj;
			ym = 32uL;
			// ym is set to 32, the number of 8-byte entries in 256 bytes.
			result = 1;
		}
		return result;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static int _initatexit_app_domain()
	{
		// Unlike _initatexit_m, this method returns 1 even when the lock is missing and the list
		// is left unset.
		if (InitializeLock() == true)
		{
			__onexitbegin_app_domain = (delegate*<void>*)EncodePointer(Marshal.AllocHGlobal(256).ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32uL;
		}
		return 1;
	}

	internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
	{
		// Keeps both the original load failure and the exception raised while cleaning it up.
		throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
	}

	internal static void ThrowModuleLoadException(string errorMessage)
	{
		// Wraps a failure message into the exception type Initialize reports.
		throw new ModuleLoadException(errorMessage);
	}

	internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
	{
		throw new ModuleLoadException(errorMessage, innerException);
	}

	internal static void RegisterUnloadHandler(EventHandler handler)
	{
		// Handlers registered here are later invoked through ModuleUninitializer;
		// RegisterUnloadEvents adds OnDomainUnload this way.
		ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool __scrt_is_safe_for_managed_code()
	{
		// 0 and 1 are the DllMain reasons for process detach and process attach; managed code is
		// reported unsafe while either is active.
		switch (__scrt_native_dllmain_reason)
		{
		case 0u:
		case 1u:
			return false;
		default:
			return true;
		}
	}

	/// <summary>
	/// Ignores cookie and always returns 0.
	/// </summary>
	[SecuritySafeCritical]
	internal static int KeepAliveCallback(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool CanInitializeDomain()
	{
		// True when ask() holds and yv is false, or when asl() holds, zb is false and native
		// startup has not begun.
		return (ask() && !yv) || (asl() && !zb && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool GetStartupFlag()
	{
		return yt;
	}

	/// <summary>
	/// These Reset methods each put one flag or Progress field back to its zero or NotStarted
	/// state.
	/// </summary>
	internal static void ResetDomainInitialized()
	{
		domainInitialized = 0;
	}

	internal static void ResetUnloadStarted()
	{
		unloadStarted = 0;
	}

	internal static void ResetNativeStarted()
	{
		nativeStarted = false;
	}

	internal static void ResetVtableProgress()
	{
		vtableProgress = Progress.NotStarted;
	}

	internal static void ResetNativeProgress()
	{
		nativeProgress = Progress.NotStarted;
	}

	internal static void ResetDomainProgress()
	{
		domainProgress = Progress.NotStarted;
	}

	internal static void ResetProcessProgress()
	{
		processProgress = Progress.NotStarted;
	}

	[SecuritySafeCritical]
	internal static void InitializeDefaultDomain(LanguageSupport* self)
	{
		// The message is stored before the work begins. If a failure reaches Initialize's catch
		// after this point and no later stage has stored another message, this text is reported.
		SetHandleString((cm*)(void*)self, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		aso();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void RegisterUnloadEvents(LanguageSupport* self)
	{
		// Stored before registering, so a failure while registering the handler can be reported
		// with this text.
		SetHandleString((cm*)(void*)self, "The C++ module failed to load during registration for the unload events.\n");
		// OnDomainUnload is added as an unload handler through ModuleUninitializer.
		RegisterUnloadHandler(new EventHandler(OnDomainUnload));
	}

	[SecurityCritical]
	internal static void InvokeAppExitCallbacks()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// Runs the exit callback and clears yv; when yy is set, it also runs C runtime exit and marks
	/// native startup uninitialized. It clears zb in every case and always returns 0.
	/// </summary>
	[SecurityCritical]
	internal static int OnNativeExit(void* cookie)
	{
		_exit_callback();
		yv = false;
		if (yy)
		{
			_cexit();
			// Resetting the state to uninitialized, together with clearing zb, can make
			// CanInitializeDomain's second condition true again.
			__scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
			yy = false;
		}
		zb = false;
		return 0;
	}

	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[PrePrepareMethod]
	internal static void OnDomainUnload(object sender, EventArgs e)
	{
		// Exchange returns the old value, so only the caller that finds 0 goes on; a second unload
		// notification for the same domain does nothing.
		if ((domainInitialized != 0) && Interlocked.Exchange(ref unloadStarted, 1) == 0)
		{
			// The decrement is atomic, so across concurrent unloads only one caller sees 0 and
			// calls atf after the exit callbacks.
			bool isLast = Interlocked.Decrement(ref yw) == 0;
			InvokeAppExitCallbacks();
			if (isLast)
			{
				atf();
			}
		}
	}

	/// <summary>
	/// Undoes Initialize's increment of yw. If the undo throws, that exception and the original
	/// failure are raised together in place of the load exception.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static void Cleanup(LanguageSupport* self, Exception innerException)
	{
		try
		{
			bool isLast = Interlocked.Decrement(ref yw) == 0;
			InvokeAppExitCallbacks();
			if (isLast)
			{
				atf();
			}
		}
		catch (Exception e)
		{
			ThrowNestedModuleLoadException(innerException, e);
		}
	}

	/// <summary>
	/// Gives the LanguageSupport object its message slot; DestroyLanguageSupport must release it.
	/// </summary>
	[SecurityCritical]
	internal static LanguageSupport* ConstructLanguageSupport(LanguageSupport* self)
	{
		AllocHandle((cm*)(void*)self);
		return self;
	}

	[SecurityCritical]
	internal static void DestroyLanguageSupport(LanguageSupport* self)
	{
		// After this, the slot is zero and the message accessors throw for this object.
		FreeHandle((cm*)(void*)self);
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static void Initialize(LanguageSupport* _SelfFromTLS)
	{
		// Records whether yw was incremented, so the catch undoes the increment only when it
		// really happened.
		bool counted = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			// Default message, reported if the failure comes before any later stage stores a more
			// specific one.
			SetHandleString((cm*)(void*)_SelfFromTLS, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				// The increment sits in the finally of an empty try inside a constrained region,
				// so a thread abort cannot fall between it and setting counted.
				Interlocked.Increment(ref yw);
				counted = true;
			}
			// Any exception from atc or anything it calls ends up in the catch below.
			atc(_SelfFromTLS);
		}
		catch (Exception e)
		{
			if (counted)
			{
				// Cleanup may throw a nested exception, and in that case the ModuleLoadException
				// below is never thrown.
				Cleanup(_SelfFromTLS, e);
			}
			// The handle holds whichever message was stored last before the failure, and it is
			// wrapped together with the original exception.
			ThrowModuleLoadException(GetHandleString((cm*)(void*)_SelfFromTLS), e);
		}
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		// The module that contains ThisModule, used below to resolve method tokens.
		return typeof(ThisModule).Module.ModuleHandle;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
	{
		// The pointer is never called: its value is cast to int and treated as a method token in
		// this module, so it has to hold a valid token that fits in 32 bits.
		RuntimeMethodHandle handle = GetThisModuleHandle().ResolveMethodHandle((int)(nint)methodToken);
		// Returns the resolved method's native entry point as a callable function pointer.
		return (delegate*<void*>)((IntPtr)handle.GetFunctionPointer()).ToPointer();
	}
}
