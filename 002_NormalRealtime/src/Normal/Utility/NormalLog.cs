using System;
using UnityEngine;

namespace Normal.Utility
{
    /// <summary>
    /// Library log output, forwarded to the Unity console.
    /// </summary>
    public static class NormalLog
    {
        public static void Error(string message)
        {
            Debug.LogError(message);
        }

        public static void Exception(Exception exception)
        {
            Debug.LogException(exception);
        }
    }
}
