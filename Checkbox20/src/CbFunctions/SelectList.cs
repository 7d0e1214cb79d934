/*
 * Holds strings with a selection index clamped into range, and cuts out a window of entries around
 * the selection whose own index still points at the same entry.
 */
using System.Collections.Generic;

namespace Checkbox20.CbFunctions
{
    class SelectList : List<string>
    {
        private int selectIndex;

        public int SelectIndex
        {
            get => selectIndex;
            // Clamps instead of throwing: with 5 entries, 7 becomes 4 and -2 becomes 0.
            set
            {
                if (value < 0)
                    selectIndex = 0;
                else if (value > (Count - 1))
                    selectIndex = Count - 1;
                else
                    selectIndex = value;
            }
        }

        public string SelectedText
        {
            get => this[SelectIndex];
        }

        public SelectList GetSnippet(int count)
        {
            SelectList list = new();

            int listCenterIndex = SelectIndex;

            int startIndex = listCenterIndex - count / 2;
            if (startIndex < 0)
                startIndex = 0;

            int endIndex = startIndex + count;
            if (endIndex > (Count - 1))
                endIndex = Count - 1;

            for (int i = startIndex; i <= endIndex; i++)
            {
                list.Add(this[i]);
            }
            // Re-bases the selection to the snippet: with SelectIndex 1 and count 4, startIndex
            // clamps from -1 to 0 and the snippet index stays 1.
            list.SelectIndex = listCenterIndex - startIndex;

            return list;
        }
    }
}
