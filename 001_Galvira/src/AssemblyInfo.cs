#region Using directives

using System.Reflection;

#endregion

// Version resource.
//
// There are four parts to the version number. The format is: Major.Minor.Build.Revision
[assembly: AssemblyVersion("4.6.0.1")]
