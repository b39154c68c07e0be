// Stand-in for the host program's assembly title: plug-ins read the application's title from the entry assembly's
// AssemblyTitle (Plugin_Twitter's Plugin.Common does at start), as they do in the host they stand beside.
using System.Reflection;

[assembly: AssemblyTitle("BouyomiChan")]
