/*
 * Base for observable objects. SetValue stores a new value and raises PropertyChanged only when
 * the default equality comparer sees a change. The overloads that take a sender relay other
 * objects' changes under this object's own property names.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ValvoVia
{
	public abstract class IChNotifyPropertyChanged : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual bool SetValue<T>(ref T TargetProperty, T NewValue, [CallerMemberName] string strPropertyName = null)
		{
			// Returning false on an equal value lets callers skip follow-up work and keeps a
			// repeated assignment from raising a second event.
			if (EqualityComparer<T>.Default.Equals(TargetProperty, NewValue))
				return false;

			TargetProperty = NewValue;
			NotifyPropertyChanged(strPropertyName);
			return true;
		}

		protected void NotifyPropertyChanged([CallerMemberName] string strPropertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(strPropertyName));
		}

		// A change that came from another object (sender) and shows as this object's property strPropertyName.
		protected void NotifyPropertyChanged(object sender, string strPropertyName)
		{
			NotifyPropertyChanged(strPropertyName);
		}

		// A change inside one of this object's children: raised as "ChildName.ChildPropertyName".
		protected void NotifyPropertyChanged(object sender, object[] ARR_Children, string[] ARR_strChildNames, string strChildPropertyName)
		{
			// The two arrays are paired by index; a sender found in neither raises nothing.
			for (int i = 0; i < ARR_Children.Length && i < ARR_strChildNames.Length; i++)
			{
				if (ReferenceEquals(ARR_Children[i], sender))
				{
					NotifyPropertyChanged($"{ARR_strChildNames[i]}.{strChildPropertyName}");
					return;
				}
			}
		}
	}
}
