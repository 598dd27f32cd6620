using System;
using System.Windows.Forms;

namespace Zim
{
	/// <summary>
	/// Which column of a ListView the rows are sorted on, and in which order. The sorting itself
	/// is done in SQL, so the ListView's own Sorting is kept at None.
	/// </summary>
	public class ListViewSortStatus
	{
		private ListView listView;
		private int column;
		private SortOrder order;

		public ListViewSortStatus(ListView listView, int column, SortOrder order)
		{
			this.listView = listView;
			this.column = column;
			this.order = (order == SortOrder.Descending ? SortOrder.Descending : SortOrder.Ascending);
			if (listView != null)
				listView.Sorting = SortOrder.None;
		}

		/// <summary>
		/// A click on the sorted column turns its order round; another column starts ascending.
		/// </summary>
		public void SetTo(int column)
		{
			if (column == this.column)
			{
				order = (order == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending);
			}
			else
			{
				this.column = column;
				order = SortOrder.Ascending;
			}
		}

		/// <summary>
		/// The ORDER BY term: the column's 1-based position and the order, e.g. "4 DESC"; the
		/// history query lists its fields in the order of the columns.
		/// </summary>
		public string ToSQL()
		{
			return (column + 1).ToString() + (order == SortOrder.Descending ? " DESC" : " ASC");
		}
	}
}
