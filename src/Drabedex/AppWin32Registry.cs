using Microsoft.Win32;
using System;

namespace Drabedex
{
    /// <summary>
    /// Collections of Windows Registry helper
    /// </summary>
    internal static class AppWin32Registry
    {
        /// <summary>
        /// Get Windows Registry value as string
        /// </summary>
        /// <param name="regKey">target <see cref="RegistryKey"/> instance</param>
        /// <param name="strValueName">target value name for <see cref="RegistryKey"/></param>
        /// <returns>retrieved value as new string, <see langword="null"/> if object not found.</returns>
        public static string? GetRegValueAsString(RegistryKey? regKey, string strValueName)
        {
            object? objRegValue = regKey?.GetValue(strValueName);
            if (objRegValue != null)
                return objRegValue is string[] strLines
                    ? string.Join(Environment.NewLine, strLines)
                    : objRegValue as string ?? string.Empty;
            return null;
        }

        /// <summary>
        /// Get Windows Registry value as unsigned int32
        /// </summary>
        /// <param name="regKey">target <see cref="RegistryKey"/> instance</param>
        /// <param name="strValueName">target value name for <see cref="RegistryKey"/></param>
        /// <param name="uDefault">default <see cref="uint"/> on return if no value file found</param>
        /// <returns>retrieved value as new <see cref="uint"/>, <paramref name="uDefault"/> if no object found.</returns>
        public static uint GetRegValueAsUInt32(RegistryKey regKey, string strValueName, uint uDefault)
        {
            object? objRegValue = regKey?.GetValue(strValueName);
            if (objRegValue != null)
            {
                try
                {
                    return (uint)(int)objRegValue;
                }
                catch { }
            }
            return uDefault;
        }

        /// <summary>
        /// Get Windows Registry value as bool
        /// </summary>
        /// <param name="regKey">target <see cref="RegistryKey"/> instance</param>
        /// <param name="strValueName">target value name for <see cref="RegistryKey"/></param>
        /// <param name="bDefault">default <see cref="bool"/> on return if no value file found</param>
        /// <returns>retrieved value as new <see cref="bool"/>,  <paramref name="bDefault"/> if no object found.</returns>
        public static bool GetRegValueAsBool(RegistryKey regKey, string strValueName, bool bDefault)
        {
            return GetRegValueAsUInt32(regKey, strValueName, bDefault ? 1u : 0u) != 0u;
        }

        /// <summary>
        /// Set Windows Registry value to set as DWORD, Boolean format.
        /// </summary>
        /// <param name="regKey">target <see cref="RegistryKey"/> instance</param>
        /// <param name="strValueName">target value name for <see cref="RegistryKey"/></param>
        /// <param name="bValue">value to set</param>
        public static void SetRegValueAsDWord_BOOL(RegistryKey regKey, string strValueName, bool bValue)
        {
            regKey.SetValue(strValueName, bValue ? 1u : 0u, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Set Windows Registry value to set as DWORD, UINT32 format.
        /// </summary>
        /// <param name="regKey">target <see cref="RegistryKey"/> instance</param>
        /// <param name="strValueName">target value name for <see cref="RegistryKey"/></param>
        /// <param name="uValue">value to set</param>
        public static void SetRegValueAsDWord_UINT32(RegistryKey regKey, string strValueName, uint uValue)
        {
            regKey.SetValue(strValueName, uValue, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Set Windows Registry value to set as string format.
        /// </summary>
        /// <param name="regKey">target <see cref="RegistryKey"/> instance</param>
        /// <param name="strValueName">target value name for <see cref="RegistryKey"/></param>
        /// <param name="strValue">string value to set</param>
        public static void SetRegValueAsString(RegistryKey regKey, string strValueName, string strValue)
        {
            regKey.SetValue(strValueName, strValue, RegistryValueKind.String);
        }
    }
}
