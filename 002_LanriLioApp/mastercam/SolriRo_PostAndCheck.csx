// Mastercam button script, a plain stand-in: Mastercam is a host program and is not rebuilt.
// Posting the open part is Mastercam's own work; this script takes the posted NC file and the
// Mastercam machine name as its two arguments and hands them to the installed toolkit.
using System;
using System.Diagnostics;
using System.IO;

var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MachiningDoctor", "MachiningDoctor.exe");
Process.Start(exe, $"--check \"{Args[0]}\" --mastercam-machine \"{Args[1]}\"");
