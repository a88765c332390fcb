/*
 * Holds the pane's bound state: the observable list of key items, kept in natural file-name order,
 * and the single relay command shared by the pane's buttons. Both insertion and rename place items
 * by binary search over that order, so every change to the list's order must go through these
 * methods or later searches give wrong positions. Each method returns an index so the pane can
 * select or scroll to the item.
 */
using System;
using System.Collections.ObjectModel;
using ValvoVia;
using ValvoVia.Util;


namespace Drabedex.Controls
{
	public partial class ChPrivateKeyManagerPane
	{
		private class IChSettings : IChNotifyPropertyChanged
		{
			private ObservableCollection<IChPrivateKeyItem>					m_COLL_PrivateKeyItems = new ObservableCollection<IChPrivateKeyItem>();
			private IChRelayCommand											m_RelayCommand;


			public ObservableCollection<IChPrivateKeyItem>					PrivateKeyItems
			{
				get => m_COLL_PrivateKeyItems;
			}


			public IChRelayCommand											RelayCommand
			{
				get => m_RelayCommand;
			}


			public			IChSettings(Action<object> ExecuteFunc, Predicate<object> CanExecuteFunc)
			{
				m_RelayCommand = new IChRelayCommand(ExecuteFunc, CanExecuteFunc);
			}



			/// <summary>
			/// A negative search result is the complement of the insertion point. A non-negative
			/// one means an item with an equal name already exists, and the new item is inserted at
			/// that same index, next to it.
			/// </summary>
			public int														AddPrivateKeyItem(IChPrivateKeyItem NewItem)
			{
				int														nInsertAt;


				nInsertAt = SortHelper.BinarySearch(m_COLL_PrivateKeyItems, NewItem, IChPrivateKeyItem.Compare);

				if (nInsertAt < 0)
				{
					nInsertAt = ~nInsertAt;
				}

				m_COLL_PrivateKeyItems.Insert(nInsertAt, NewItem);

				return nInsertAt;
			}


			/// <summary>
			/// Returns -1 when the name is unchanged or the item is not found in the list. If
			/// another item already has the new name, the item is renamed in place without moving,
			/// and that item's index is returned.
			/// </summary>
			public int														RenamePrivateKeyItem(IChPrivateKeyItem SelectedItem, string strNewFileName)
			{
				int														nNewIndex = -1;


				if (SelectedItem.FileName != strNewFileName)
				{
					int													nIndex_Selected = SortHelper.BinarySearch(m_COLL_PrivateKeyItems, SelectedItem, IChPrivateKeyItem.Compare);


					if (nIndex_Selected >= 0)
					{
						nNewIndex = SortHelper.BinarySearch(m_COLL_PrivateKeyItems, strNewFileName, IChPrivateKeyItem.Compare);

						if (nNewIndex < 0)
						{
							nNewIndex = ~nNewIndex;

							// The insertion point is computed while the item is still in the list,
							// so moving it later in the list shifts the target down by one.
							// Example: [a, c, e], rename a to d: the insertion point is 2, which
							// becomes 1, and Move(0, 1) gives [c, d, e].
							if (nNewIndex > nIndex_Selected)
							{
								nNewIndex -= 1;
							}

							m_COLL_PrivateKeyItems.Move(nIndex_Selected, nNewIndex);
						}
					}

					// The name changes after the move, so both searches above compare against the
					// old name of the selected item.
					SelectedItem.FileName = strNewFileName;
				}

				return nNewIndex;
			}
		}
	}
}
