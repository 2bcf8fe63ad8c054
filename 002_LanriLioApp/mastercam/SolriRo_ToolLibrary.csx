// Mastercam button script, a plain stand-in: Mastercam is a host program and is not rebuilt.
// Takes the tooling sheet (.csv) or NC program as its argument and has the installed toolkit
// write the tool plan beside it as <same name>.tsv; reading that list into Mastercam's tool
// library is Mastercam's own work.
using System;
using System.Diagnostics;
using System.IO;

var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MachiningDoctor", "MachiningDoctor.exe");
Process.Start(exe, $"--tool-plan \"{Args[0]}\" \"{Path.ChangeExtension(Args[0], ".tsv")}\"");
