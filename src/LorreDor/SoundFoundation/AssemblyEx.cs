using System.Reflection;

namespace BraraTia.SoundFoundation.Core.Reflection;

public static class AssemblyEx
{
    public static string GetTitle(Assembly assembly) => assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? String.Empty;

    public static string GetCopyright(Assembly assembly) => assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? String.Empty;
}
