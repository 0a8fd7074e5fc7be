/*
 * Registers a class factory wrapping the accept callback under ShellIntegration.ClassId as a
 * multiple-use local-server class object, and revokes that registration on Dispose.
 */
using System.Runtime.InteropServices;namespace RenameAndReorder;
/// <summary>Registers the Explorer command's class factory as this process's COM local server until disposed.</summary>
public sealed class ExplorerServer:IDisposable{private const uint LocalServer=4,MultipleUse=1;private uint cookie;
[DllImport("ole32.dll")]private static extern int CoRegisterClassObject(ref Guid classId,[MarshalAs(UnmanagedType.IUnknown)]object factory,uint context,uint flags,out uint cookie);
[DllImport("ole32.dll")]private static extern int CoRevokeClassObject(uint cookie);
/// <summary>
/// A failing HRESULT throws here, so no instance exists without a registration.
/// </summary>
public ExplorerServer(Action<string[]> accept){var classId=Guid.Parse(ShellIntegration.ClassId);Marshal.ThrowExceptionForHR(CoRegisterClassObject(ref classId,new ExplorerClassFactory(accept),LocalServer,MultipleUse,out cookie));}
/// <summary>
/// A zero cookie means nothing is registered, so a second Dispose does nothing.
/// </summary>
public void Dispose(){if(cookie==0)return;CoRevokeClassObject(cookie);cookie=0;}}
