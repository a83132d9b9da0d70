/*
 * Tracks which cells of a column-by-row grid are taken by placed components, and separately edits
 * the pages and elements of a MacroKeySetting. Separate methods update the grid and the setting,
 * so callers must keep the two in step. CheckIfLayoutValid tests a rectangle before
 * UpdateLayoutArray marks it, and ResetLayoutArray frees cells again. Elements are found by id
 * when added or updated, and by their stored column and row when removed.
 */
using ObmeRix.Setting;
using System.Collections.Generic;
using System.Linq;

namespace ObmeRix.Manager
{
    class LayoutManager
    {
        /// <summary>
        /// Indexed [column, row]; starts as 32 columns by 8 rows until initLayoutArray replaces it.
        /// </summary>
        public static bool[,] layoutArray = new bool[32, 8];
        public enum CheckLayoutValidResult
        {
            Valid = 0,
            Overlap = 1,
            Outside = 2,
        }

        public static void PrintLayoutArray(string tag)
        {
            System.Console.WriteLine($"========== {tag} ==========");
            // The outer loop walks rows and the inner loop walks columns, so each printed line is
            // one grid row.
            for (int i = 0; i < layoutArray.GetLength(1); i++)
            {
                for (int j = 0; j < layoutArray.GetLength(0); j++)
                {
                    System.Console.Write(layoutArray[j, i].ToString() + " ");
                }
                System.Console.WriteLine();
            }
            System.Console.WriteLine();
        }

        public static void initLayoutArray(int width, int height)
        {
            // A new array is all false, so every earlier mark is dropped.
            layoutArray = new bool[width, height];
        }

        public static void ResetLayoutArray()
        {
            for (int i = 0; i < layoutArray.GetLength(0); i++)
            {
                for (int j = 0; j < layoutArray.GetLength(1); j++)
                {
                    layoutArray[i, j] = false;
                }
            }
        }

        /// <summary>
        /// No bounds check is made: the rectangle must lie inside the grid or indexing throws.
        /// Cells shared with another marked component are freed too, because marks carry no count.
        /// </summary>
        public static void ResetLayoutArray(int column, int row, int width, int height)
        {
            for (int i = column; i < column + width; i++)
            {
                for (int j = row; j < row + height; j++)
                {
                    layoutArray[i, j] = false;
                }
            }
        }

        /// <summary>
        /// Same bounds rule as ResetLayoutArray; cells that are already marked simply stay true, so
        /// overlap is not detected here.
        /// </summary>
        public static void UpdateLayoutArray(int column, int row, int width, int height)
        {
            for (int i = column; i < column + width; i++)
            {
                for (int j = row; j < row + height; j++)
                {
                    if (!layoutArray[i, j])
                    {
                        layoutArray[i, j] = true;
                    }
                }
            }
        }

        public static bool CheckIfLayoutEmpty()
        {
            for (int i = 0; i < layoutArray.GetLength(0); i++)
            {
                for (int j = 0; j < layoutArray.GetLength(1); j++)
                {
                    if (layoutArray[i, j])
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Bounds are checked before overlap, so a rectangle that is both outside and overlapping
        /// reports Outside, as does any zero or negative size. Example on 32 columns: x 30 with
        /// width 2 ends at 32 and passes, while width 3 ends at 33 and is Outside.
        /// </summary>
        public static CheckLayoutValidResult CheckIfLayoutValid(int x, int y, int width, int height)
        {
            if (x >= 0 && y >= 0 && width > 0 && height > 0 && (x + width) <= layoutArray.GetLength(0)
                 && (y + height) <= layoutArray.GetLength(1))
            {
                for (int i = x; i < x + width; i++)
                {
                    for (int j = y; j < y + height; j++)
                    {
                        if (layoutArray[i, j])
                        {
                            return CheckLayoutValidResult.Overlap;
                        }
                    }
                }
                return CheckLayoutValidResult.Valid;
            }
            return CheckLayoutValidResult.Outside;
        }

        /// <summary>
        /// Page names match case-insensitively and the first match wins; when nothing matches, the
        /// returned page is new and not in settingInfo.pages, so changes to it are not kept.
        /// </summary>
        public static page GetPageSettingFromClassObj(string page_name, ref MacroKeySetting settingInfo)
        {
            foreach (page p in settingInfo.pages)
            {
                if (p.name.Equals(page_name, System.StringComparison.OrdinalIgnoreCase))
                {
                    return p;
                }
            }
            return new page();
        }

        /// <summary>
        /// Creates a page holding only this element when no page of that name exists. Otherwise an
        /// element with the same id is replaced in place, keeping its position, or the element is
        /// appended.
        /// </summary>
        public static void AddMacrokeyComponent(string page_name, element element, ref MacroKeySetting settingInfo)
        {
            var page = settingInfo.pages.FirstOrDefault(p => p.name.Equals(page_name, System.StringComparison.OrdinalIgnoreCase));

            if (page == null)
            {
                global::ObmeRix.Setting.page newPage = new global::ObmeRix.Setting.page();
                newPage.name = page_name;
                newPage.elements.Add(element);
                settingInfo.pages.Add(newPage);
                return;
            }
            int pageIndex = settingInfo.pages.IndexOf(page);
            var updateElem = page.elements.FirstOrDefault(e => e.id == element.id);
            if (updateElem == null)
            {
                settingInfo.pages[pageIndex].elements.Add(element);
                return;
            }
            else
            {
                int elementIndex = settingInfo.pages[pageIndex].elements.IndexOf(updateElem);
                settingInfo.pages[pageIndex].elements[elementIndex] = element;
            }
        }

        public static void RemoveMacrokeyComponent(string page_name, int x, int y, ref MacroKeySetting settingInfo)
        {
            var page = GetPageSettingFromClassObj(page_name, ref settingInfo);

            for (int i = 0; i < page.elements.Count; i++)
            {
                // rect holds column, row, column span and row span as strings, so the match is on
                // decimal text: a stored 03 would not equal 3.
                if (page.elements[i].rect[0] == x.ToString() && page.elements[i].rect[1] == y.ToString())
                {
                    page.elements.Remove(page.elements[i]);
                }
            }
        }

        public static void RemoveMacrokeyComponent(string page_name, ref MacroKeySetting settingInfo)
        {
            var page = GetPageSettingFromClassObj(page_name, ref settingInfo);

            // Clears the page by giving it a new empty list; for an unknown name, the lookup's
            // detached page is cleared and nothing stored changes.
            page.elements = new List<element>();
        }

        public static void UpdateMacrokeyComponent(string page_name, string id, int column, int row, int column_span, int row_span, 
            ref MacroKeySetting settingInfo)
        {
            var page = GetPageSettingFromClassObj(page_name, ref settingInfo);
            int pageIndex = settingInfo.pages.IndexOf(page);

            // Only the first element with this id is changed; its four rect strings are set in
            // column, row, column span, row span order.
            for (int i = 0; i < page.elements.Count; i++)
            {
                if (page.elements[i].id == id)
                {
                    page.elements[i].rect[0] = column.ToString();
                    page.elements[i].rect[1] = row.ToString();
                    page.elements[i].rect[2] = column_span.ToString();
                    page.elements[i].rect[3] = row_span.ToString();
                    break;
                }
            }
            settingInfo.pages[pageIndex] = page;
        }
    }
}
