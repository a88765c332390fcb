using System;
namespace ValvoVia.Terminal.Session
{
    public static class EnumDisplayTextHelper
    {
        /// <summary>Parse original enum type from display text converted through SharedUtil.GetEnumDescription.
        /// </summary>
        /// <typeparam name="TEnum">Original enum type.</typeparam>
        /// <returns>Returns valid enum value otherwise raises exception.</returns>
        public static TEnum EnumFromDisplayText<TEnum>(string StrEnumText)
        {
            // find value whose description matches StrEnumText
            foreach (TEnum enValue in Enum.GetValues(typeof(TEnum)))
                if (SharedUtil.GetEnumDescription((Enum)(object)enValue) == StrEnumText)
                    return enValue;

            // reaches here, means no value matches the display text, raise an exception
            throw new ArgumentException();
        }
    }
}
