using System;
using System.Windows;
using System.Windows.Data;
using Telerik.Windows.Controls.Data.PropertyGrid;

namespace Drabedex
{
    /// <summary>
    /// Constructs <see cref="PropertyDefinition"/> to add new item for <see cref="RadPropertyGrid"/>
    /// </summary>
    public class IChPropertyNewItem
    {
        /// <summary>
        /// How the item's editor is made: one editor for its binding, or several (a composite editor template) that bind themselves
        /// </summary>
        public enum EnumPropertyType
        {
            Default,
            Composite,
        }

        /// <summary>
        /// Gets the given property type
        /// </summary>
        public EnumPropertyType PropertyType { get; private set; }

        /// <summary>
        /// Gets the given label
        /// </summary>
        public string Label { get; private set; }

        /// <summary>
        /// Gets the given path of property binding, set empty string for no binding
        /// </summary>
        public string BindingPath { get; private set; }

        /// <summary>
        /// Gets the given nested level of sub-item
        /// </summary>
        public int SubItemLevel { get; private set; }

        /// <summary>
        /// Constructor to create new item
        /// </summary>
        /// <param name="strLabel">label text for <see cref="PropertyDefinition.DisplayName"/></param>
        /// <param name="strBindingPath">path of property to bind, set empty string for no binding</param>
        /// <param name="iSubItemLevel">>nested level for sub-items, use this to get default <see cref="PropertyDefinition.LabelStyle"/></param>
        public IChPropertyNewItem(string strLabel, string strBindingPath, int iSubItemLevel = 0)
        {
            this.Label = strLabel;
            this.BindingPath = strBindingPath;
            this.SubItemLevel = iSubItemLevel;
        }

        /// <summary>
        /// Constructor to create new item with its property type
        /// </summary>
        /// <param name="strLabel">label text for <see cref="PropertyDefinition.DisplayName"/></param>
        /// <param name="strBindingPath">path of property to bind, set empty string for no binding</param>
        /// <param name="enPropertyType">how the item's editor is made</param>
        public IChPropertyNewItem(string strLabel, string strBindingPath, EnumPropertyType enPropertyType)
            : this(strLabel, strBindingPath)
        {
            this.PropertyType = enPropertyType;
        }

        /// <summary>
        /// Create <see cref="PropertyDefinition"/> with preset item properties.
        /// </summary>
        /// <param name="strGroupName">property group name to set <see cref="PropertyDefinition.GroupName"/></param>
        /// <param name="strBindingPathPrefix">prefix string for <see cref="BindingPath"/> if provided, default string.Empty set</param>
        /// <param name="GetSubPropertyLabelStyleFunc">custom sub-label style function,  default <see cref="AppUIHelper.GetSubPropertyLabelStyle(int)"/> set</param>
        /// <returns></returns>
        public PropertyDefinition CreatePropertyDefinition(string strGroupName, string strBindingPathPrefix, Func<int, Style> GetSubPropertyLabelStyleFunc)
        {
            return new PropertyDefinition()
            {
                GroupName = strGroupName,
                DisplayName = this.Label,
                LabelStyle = (GetSubPropertyLabelStyleFunc ?? AppUIHelper.GetSubPropertyLabelStyle).Invoke(this.SubItemLevel),
                Binding = !string.IsNullOrEmpty(this.BindingPath)
                    ? new Binding(strBindingPathPrefix + this.BindingPath) { Mode = BindingMode.TwoWay }
                    : null
            };
        }

        /// <summary>
        /// Create <see cref="PropertyDefinition"/> with preset item properties.
        /// </summary>
        /// <param name="strGroupName">property group name to set <see cref="PropertyDefinition.GroupName"/></param>
        /// <param name="GetSubPropertyLabelStyleFunc">custom sub-label style function,  default <see cref="AppUIHelper.GetSubPropertyLabelStyle(int)"/> set</param>
        /// <returns>created new <see cref="PropertyDefinition"/></returns>
        public PropertyDefinition CreatePropertyDefinition(string strGroupName, Func<int, Style> GetSubPropertyLabelStyleFunc)
        {
            return this.CreatePropertyDefinition(strGroupName, string.Empty, GetSubPropertyLabelStyleFunc);
        }
    }
}
