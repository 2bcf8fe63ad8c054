// Mastercam button script, a plain stand-in: Mastercam is a host program and is not rebuilt.
// Asks the installed toolkit to add a machine.
using System;
using System.Diagnostics;
using System.IO;

var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MachiningDoctor", "MachiningDoctor.exe");
Process.Start(exe, "--setup");
