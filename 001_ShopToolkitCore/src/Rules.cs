/*
 * Severity levels and result types: each Finding is one rule hit, and a CheckResult gathers one
 * file's findings.
 */
using System.Collections.Generic;

namespace ShopToolkit.Core
{
    public enum Level { Stop, Check, Log }

    public sealed class Finding
    {
        public Level Level;
        public string Rule;
        public string Message;
        public string Why;
        public string Suggestion;
        public int FirstLine;
        public int Count = 1;
        public string Calculator;

        public override string ToString() =>
            $"{Level} {Rule} line {FirstLine} x{Count}: {Message}";
    }

    public sealed class CheckResult
    {
        public string File;
        public int Lines;
        public int Tools;
        public int ReferencePrograms;
        public readonly List<Finding> Findings = new List<Finding>();
    }
}
