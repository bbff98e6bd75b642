using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("CRStateMachine")]
[assembly: AssemblyDescription("State machine that is implemented to add features and increase control during customer interactions for Example Vendor's ZalriRex Dispatcher.")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Example Software")]
[assembly: AssemblyProduct("CRStateMachine")]
[assembly: AssemblyCopyright("Copyright © Example Software 2020")]
[assembly: AssemblyTrademark("All Rights Reserved.")]
[assembly: AssemblyCulture("")]

[assembly: ComVisible(false)]

[assembly: CLSCompliant(true)]


[assembly: AssemblyVersion("3.0.0.143")]
[assembly: AssemblyFileVersion("3.0.0.143")]
