// Mastercam button script, a plain stand-in: Mastercam is a host program and is not rebuilt.
// Opens the calculators page (Calculators.Index) in the default browser.
using System.Diagnostics;

Process.Start(new ProcessStartInfo("https://www.solriro.com/calculators/") { UseShellExecute = true });
