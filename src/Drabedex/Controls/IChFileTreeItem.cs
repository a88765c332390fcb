/*
 * Builds and maintains a sorted tree of folder and file items that mirrors a folder on disk. Each
 * item knows its parent, and its paths are built by walking up that chain. Every insertion,
 * whether from a disk refresh, an add or a move, goes through a binary search using the same
 * ordering: folders first, then natural order by display name. As a result, each sibling list
 * stays sorted no matter the order in which entries arrive. The connection type is cached per item
 * and re-read from the session token only when it is unset or a reload is asked for.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;

using ValvoVia;
using ValvoVia.Terminal.Session;
using ValvoVia.Terminal.Session.SessionToken;

namespace Drabedex.Controls
{
	public class IChFileTreeItem : IChNotifyPropertyChanged
	{
		/// <summary>
		/// Separator for the human-readable breadcrumb path; the spaces around the slash are part
		/// of the output.
		/// </summary>
		private const string _CONST_strPathSeparator = "  /  ";
		private const string _CONST_strFolderIcon = "\uF12B";
		private const string _CONST_strRdpFileIcon = "\uE8EC";

		private EnumConnectionType? m_enConnectionType;
		public string Name { get; private set; }
		public string DisplayName { get; set; }
		/// <summary>
		/// UrlPath joins display names with "/", while FullNamePath joins raw names with "\"; for a
		/// folder "A" holding "b.tkn", FullNamePath is "A\b.tkn".
		/// </summary>
		public string UrlPath => GetFullNamePath('/'.ToString(), true);
		public string FullNamePath => GetFullNamePath('\\'.ToString(), false);
		public string FullDisplayNamePath => GetFullNamePath(_CONST_strPathSeparator, true);

		public bool IsFolder { get; private set; }
		public string TypeIcon => IsFolder ? _CONST_strFolderIcon : _CONST_strRdpFileIcon;
		public EnumConnectionType? ConnectionType => m_enConnectionType;

		public bool IsTcpConnection => m_enConnectionType == EnumConnectionType.TcpIp;

		public IChFileTreeItem Parent { get; private set; }
		public ObservableCollection<IChFileTreeItem> SubItems { get; private set; }

		public IChFileTreeItem(string strName, bool bIsFolder, IChFileTreeItem ParentItem)
		{
			Name = strName;
			// For files, DisplayName is derived from the name through SharedUtil.AlterFileNameExt,
			// so it can differ from Name; for folders the two are equal.
			DisplayName = bIsFolder ? strName : SharedUtil.AlterFileNameExt(strName, null);
			IsFolder = bIsFolder;
			Parent = ParentItem;
			SubItems = [];
		}

		public void SetName(string strNewName)
		{
			Name = strNewName;
			DisplayName = IsFolder ? strNewName : SharedUtil.AlterFileNameExt(strNewName, null);
			// Clears the cached connection type because UrlPath has changed, so the next
			// UpdateConnectionType reads it again.
			SetConnectionType(null);
			NotifyPropertyChanged(nameof(DisplayName));
		}

		public void SetConnectionType(EnumConnectionType? enNewConnectionType)
		{
			if (m_enConnectionType != enNewConnectionType)
			{
				m_enConnectionType = enNewConnectionType;
				NotifyPropertyChanged(nameof(ConnectionType));
				NotifyPropertyChanged(nameof(IsTcpConnection));
			}
		}

		public void UpdateConnectionType(bool bReload = false)
		{
			// Reads the session token only when nothing is cached yet or a reload is forced.
			if (!m_enConnectionType.HasValue || bReload)
			{
				SetConnectionType(IChSessionToken.ReadConnectionType(UrlPath, App.HomeFolderManager));
			}
		}

		private string GetFullNamePath(string strSeparator, bool bUseDisplayName)
		{
			string strFullNamePath = bUseDisplayName ? DisplayName : Name;
			IChFileTreeItem ParentItem = Parent;

			while (ParentItem != null)
			{
				// Prepends each ancestor, so the root comes first and no separator leads the
				// result.
				strFullNamePath = (bUseDisplayName ? ParentItem.DisplayName : ParentItem.Name) + strSeparator + strFullNamePath;

				ParentItem = ParentItem.Parent;
			}

			return strFullNamePath;
		}

		public IChFileTreeItem AddSubItem(string strName, bool bIsFolder)
		{
			IChFileTreeItem NewItem = new(strName, bIsFolder, this);

			// if target index is negative (not found), use the complement of the index of the next element that is larger than item or, if there is no larger element, the bitwise complement of List.Count (ref: https://learn.microsoft.com/en-us/dotnet/api/system.collections.generic.list-1.binarysearch?view=net-8.0-#system-collections-generic-list-1-binarysearch(-0-system-int32-system-int32-system.collections.generic.icomparer((-0)))
			int iTargetIndex = SortHelper.BinarySearch(SubItems, NewItem, Compare);

			if (iTargetIndex < 0)
			{
				iTargetIndex = ~iTargetIndex;
			}

			// When an equal item already exists, the new item goes at the found index, just before
			// that match.
			SubItems.Insert(iTargetIndex, NewItem);

			return NewItem;
		}

		public void MoveTo(IChFileTreeItem MoveToTargetItem, IList<IChFileTreeItem> RootList)
		{
			// A top-level item has no parent, so its siblings live in the caller's root list.
			IList<IChFileTreeItem> OriginalItemsList = Parent?.SubItems ?? RootList;

			// Removal comes before the search, so a move within the same list never finds the item
			// itself at a stale position.
			OriginalItemsList.Remove(this);

			IList<IChFileTreeItem> NewParentItemsList;

			if (MoveToTargetItem != null)
			{
				// Dropping onto a file moves the item into that file's folder, or into the root
				// list when the file is top-level.
				if (MoveToTargetItem.IsFolder == false)
				{
					MoveToTargetItem = MoveToTargetItem.Parent;
				}
			}

			if (MoveToTargetItem == null)
			{
				Parent = null;
				NewParentItemsList = RootList;
			}
			else
			{
				Parent = MoveToTargetItem;
				NewParentItemsList = MoveToTargetItem.SubItems;
			}

			// if target index is negative (not found), use the complement of the index of the next element that is larger than item or, if there is no larger element, the bitwise complement of List.Count (ref: https://learn.microsoft.com/en-us/dotnet/api/system.collections.generic.list-1.binarysearch?view=net-8.0-#system-collections-generic-list-1-binarysearch(-0-system-int32-system-int32-system.collections.generic.icomparer((-0)))
			int iTargetIndex = SortHelper.BinarySearch(NewParentItemsList, this, Compare);

			if (iTargetIndex < 0)
			{
				iTargetIndex = ~iTargetIndex;
			}

			NewParentItemsList.Insert(iTargetIndex, this);
		}

		/// <summary>
		/// Folders always sort before files, so a folder "z" comes ahead of a file "a"; items of
		/// the same kind are compared naturally by DisplayName, not Name.
		/// </summary>
		private static int Compare(IChFileTreeItem Item_1, IChFileTreeItem Item_2)
		{
			if (Item_1.IsFolder == Item_2.IsFolder)
			{
				return StringUtil.NaturalFileNameComparer(Item_1.DisplayName, Item_2.DisplayName);
			}

			else if (Item_1.IsFolder)
			{
				return -1;
			}
			else
			{
				return 1;
			}
		}

		/// <summary>
		/// A null parent means the item goes into the root list; otherwise the instance method
		/// inserts it into the parent's SubItems.
		/// </summary>
		public static IChFileTreeItem AddSubItem(IChFileTreeItem ParentItem, string strName, bool bIsFolder, IList<IChFileTreeItem> RootList)
		{
			if (ParentItem == null)
			{
				IChFileTreeItem NewItem = new(strName, bIsFolder, ParentItem);

				// if target index is negative (not found), use the complement of the index of the next element that is larger than item or, if there is no larger element, the bitwise complement of List.Count (ref: https://learn.microsoft.com/en-us/dotnet/api/system.collections.generic.list-1.binarysearch?view=net-8.0-#system-collections-generic-list-1-binarysearch(-0-system-int32-system-int32-system.collections.generic.icomparer((-0)))
				int iTargetIndex = SortHelper.BinarySearch(RootList, NewItem, Compare);

				if (iTargetIndex < 0)
				{
					iTargetIndex = ~iTargetIndex;
				}

				RootList.Insert(iTargetIndex, NewItem);

				return NewItem;
			}
			else
			{
				return ParentItem.AddSubItem(strName, bIsFolder);
			}
		}

		/// <summary>
		/// Exposes the same ordering used for insertion, so callers can look up positions in any
		/// sorted sibling list.
		/// </summary>
		public static int BinarySearch(IList<IChFileTreeItem> SourceList, IChFileTreeItem FindItem, int iStartIndex = 0, int iItemsCount = -1)
		{
			return SortHelper.BinarySearch(SourceList, FindItem, Compare, iStartIndex, iItemsCount);
		}

		/// <summary>
		/// Clears synchronously and returns an already completed task.
		/// </summary>
		public static Task EmptyList(IList<IChFileTreeItem> ItemList)
		{
			ItemList.Clear();

			return Task.CompletedTask;
		}

		public static void RefreshItems(IList<IChFileTreeItem> ItemList, string strAbsRootFolderPath, string strFileExtToInclude = null)
		{
			// Clears first so the rebuild starts from an empty tree, instead of adding duplicates
			// next to the old items.
			ItemList.Clear();

			DoRefreshItems(ItemList, null, strAbsRootFolderPath, strFileExtToInclude);
		}

		private static void DoRefreshItems(IList<IChFileTreeItem> RootList, IChFileTreeItem ParentItem, string strAbsFolderPath, string strFileExtToInclude)
		{
			IChFileTreeItem ParentFolder;

			// Depth first: each folder is added before its contents are scanned, and every
			// insertion is sorted, so the enumeration order from disk does not matter. Folders are
			// added even when nothing inside them qualifies.
			foreach (string strChildrenAbsPath in Directory.EnumerateFileSystemEntries(strAbsFolderPath))
			{
				string strChildrenName = SharedUtil.GetLastPathItem(strChildrenAbsPath);
				FileAttributes objCoreAttributes = File.GetAttributes(strChildrenAbsPath);

				if (objCoreAttributes.HasFlag(FileAttributes.Directory))
				{
					ParentFolder = AddSubItem(ParentItem, strChildrenName, true, RootList);

					DoRefreshItems(RootList, ParentFolder, strChildrenAbsPath, strFileExtToInclude);
				}
				else if (objCoreAttributes.HasFlag(FileAttributes.Normal) || objCoreAttributes.HasFlag(FileAttributes.Archive))
				{
					if (strFileExtToInclude == null || strChildrenName.EndsWith(".tkn", StringComparison.OrdinalIgnoreCase))
					{
						_ = AddSubItem(ParentItem, strChildrenName, false, RootList);
					}
				}
			}
		}
	}
}
