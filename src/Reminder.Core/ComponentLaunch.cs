/*
 * Builds start info only for an existing Reminder.Host or Reminder.Agent assembly. It prefers the
 * sibling native executable and otherwise runs the assembly through dotnet, hidden, with the
 * assembly's folder as the working directory.
 */
using System.Diagnostics;
namespace Reminder.Core;

public static class ComponentLaunch
{
 public static ProcessStartInfo For(string assembly)
 {
  var path=Path.GetFullPath(assembly);var name=Path.GetFileNameWithoutExtension(path);
  if(name is not("Reminder.Host"or"Reminder.Agent")||!File.Exists(path))throw new ArgumentException("本地组件无效");
  var native=Path.Combine(Path.GetDirectoryName(path)!,name+(OperatingSystem.IsWindows()?".exe":""));var useNative=File.Exists(native);
  var result=new ProcessStartInfo(useNative?native:"dotnet"){WorkingDirectory=Path.GetDirectoryName(path)!,UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden};if(!useNative)result.ArgumentList.Add(path);return result;
 }
}
