/*
 * Maps method names to types and creates instances of them, with TManager as the subclass whose
 * overrides supply the name-to-type table and the default names. Every static call creates a new
 * TManager to reach those overrides, and name lists are joined with commas.
 */
using System;
using System.Collections.Generic;

namespace ValvoVia.Sockets.SSH2
{
	public class IChMethodsManager<TManager, TMethod>
	{
		public static TMethod Create(string StrPrefNames_SELECT, string StrPrefNames_AVAIL)
		{
			// An empty selection falls back to the default names before
			// StringUtil.FindFirstMatchingName picks a name against StrPrefNames_AVAIL.
			if (string.IsNullOrEmpty(StrPrefNames_SELECT))
			{
				StrPrefNames_SELECT = GetDefaultMethodNames();
			}

			//선호되는 이름으로 객체를 생성 합니다.
			return CreateFromName(StringUtil.FindFirstMatchingName(StrPrefNames_SELECT, StrPrefNames_AVAIL, ','));
		}

		public static TMethod CreateFromName(string StrName)
		{
			Type? TYP_Method;

			if (!string.IsNullOrEmpty(StrName))
			{
				if (GetAllMethods()?.TryGetValue(StrName, out TYP_Method) ?? false)
				{
					return (TMethod)Activator.CreateInstance(TYP_Method!)!;
				}
			}

			// An empty name, an unknown name or a null table gives default(TMethod), which is null
			// for reference types.
			return default;
		}

		protected virtual Dictionary<string, Type> GetAllMethodsCore()
		{
			return null;
		}

		protected virtual IEnumerable<string> GetDefaultMethodNamesCore()
		{
			return GetAllMethodsCore()?.Keys;
		}

		public static string GetAllMethodNames()
		{
			IEnumerable<string>? ENUM_Keys = GetAllMethods()?.Keys;

			if (ENUM_Keys is null)
			{
				return string.Empty;
			}

			return string.Join(','.ToString(), ENUM_Keys);
		}

		public static Dictionary<string, Type> GetAllMethods()
		{
			return ((IChMethodsManager<TManager, TMethod>?)Activator.CreateInstance(typeof(TManager)))?.GetAllMethodsCore();
		}

		public static string GetDefaultMethodNames()
		{
			IEnumerable<string>? ENUM_Keys = ((IChMethodsManager<TManager, TMethod>?)Activator.CreateInstance(typeof(TManager)))?.GetDefaultMethodNamesCore();

			if (ENUM_Keys is null)
			{
				return string.Empty;
			}

			return string.Join(','.ToString(), ENUM_Keys);
		}
	}
}
