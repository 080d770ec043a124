/*
 * Enumerates exactly two log severities, Debug and Error.
 */
using System.Diagnostics;
using UnityEngine;

namespace Normal.Utility
{
    public enum ObnoroLogLevel
    {
        Debug,
        Error
    }
}
