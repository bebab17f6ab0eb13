/*
 * Takes a named machine-wide Windows mutex during construction and releases it on Dispose, so a
 * using block around an instance serializes the guarded work across processes. The mutex gets a
 * security descriptor built from a string template around the current user's SID. The handle is
 * opened with narrow rights and then waited on for up to the timeout. Construction either returns
 * owning the mutex or throws, so an existing instance holds the lock until it is disposed.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Resources;

namespace Alretix.Updater.Interop;

internal sealed class SingleInstanceMutex : IDisposable
{
    internal const string MutexName = "Global\\Aion2AuthVerificationMutex";
    /// <summary>
    /// SYNCHRONIZE plus MUTEX_MODIFY_STATE: just enough to wait on and release the mutex.
    /// </summary>
    private const uint MutexAccess = 0x00100001;
    private const uint WaitObject0 = 0x00000000;
    private const uint WaitAbandoned = 0x00000080;
    private const uint WaitTimeout = 0x00000102;
    private readonly SafeWaitHandle mutexHandle;
    private bool isOwned;

    public SingleInstanceMutex(string mutexName = MutexName, uint timeoutMs = 60000)
    {
        string sid = WindowsIdentity.GetCurrent().User?.Value
            ?? throw new UnauthorizedAccessException();
        // Revision 1 is the SDDL revision this API takes. The system allocates the returned
        // descriptor, and it must be freed with LocalFree.
        if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
            StringTable.GetString260() + sid + StringTable.GetString261(),
            1,
            out nint descriptor,
            out _))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        try
        {
            var security = new SecurityAttributes
            {
                Length = Marshal.SizeOf<SecurityAttributes>(),
                SecurityDescriptor = descriptor
            };
            // Flags of 0 request no initial ownership, so ownership comes only from the wait
            // below, whether the mutex is new or already exists.
            nint handle = CreateMutexEx(ref security, mutexName, 0, MutexAccess);
            if (handle == nint.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            mutexHandle = new SafeWaitHandle(handle, ownsHandle: true);
        }
        finally
        {
            // The descriptor is needed only while creating the mutex, so it is freed on both
            // success and failure.
            LocalFree(descriptor);
        }

        uint result = WaitForSingleObject(mutexHandle, timeoutMs);
        // An abandoned mutex, left by a process that exited while holding it, still grants
        // ownership here.
        isOwned = result is WaitObject0 or WaitAbandoned;
        if (!isOwned)
        {
            // Read before Dispose, whose close call overwrites the saved last error.
            int error = Marshal.GetLastWin32Error();
            mutexHandle.Dispose();
            if (result == WaitTimeout)
            {
                throw new TimeoutException(StringTable.GetString262());
            }
            throw new Win32Exception(error);
        }
    }

    public void Dispose()
    {
        // If release fails, the handle is still disposed and ownership cleared before throwing, so
        // a second Dispose does not try to release again.
        if (isOwned && !ReleaseMutex(mutexHandle))
        {
            int error = Marshal.GetLastWin32Error();
            mutexHandle.Dispose();
            isOwned = false;
            throw new Win32Exception(error);
        }
        isOwned = false;
        mutexHandle.Dispose();
    }

    private struct SecurityAttributes
    {
        public int Length;
        public nint SecurityDescriptor;
        public int InheritHandle;
    }

    [DllImport("advapi32.dll", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string stringSecurityDescriptor, uint revision, out nint securityDescriptor, out uint size);

    [DllImport("kernel32.dll", EntryPoint = "CreateMutexExW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateMutexEx(ref SecurityAttributes attributes, string name, uint flags, uint accessMask);

    [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)]
    private static extern uint WaitForSingleObject(SafeWaitHandle handle, uint timeout);

    [DllImport("kernel32.dll", EntryPoint = "ReleaseMutex", SetLastError = true)]
    private static extern bool ReleaseMutex(SafeWaitHandle handle);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
    private static extern nint LocalFree(nint pointer);
}
