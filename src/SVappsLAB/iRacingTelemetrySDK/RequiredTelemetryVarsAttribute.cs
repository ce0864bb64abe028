using System;

// The attribute allows for decorating classes with the vars that are required before that class is populated
namespace SVappsLAB.iRacingTelemetrySDK
{
    /// <summary>
    /// Subclasses don't inherit this, so each must declare its own vars.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    sealed class RequiredTelemetryVarsAttribute : Attribute
    {
        readonly string[] _vars;
        public RequiredTelemetryVarsAttribute(params string[] vars)
        {
            // Keeps the caller's array itself, not a copy.
            _vars = vars;
        }
    }
}
