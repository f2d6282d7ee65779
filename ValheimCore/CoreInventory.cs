/*
 * Sums matching item stacks and builds a filter strip made of a search field on row 0 and up to
 * two rows of icon tabs below it. Build creates every child under the strip itself and positions
 * each one with Place. The field and the tabs all report through one callback, which gets the
 * current text and the last clicked tab; that tab is -1 until one is clicked.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace AllaRio.CoreInventory
{
    /// <summary>
    /// Adds up m_stack over every item whose shared name and quality both match, so split stacks
    /// count together; no match gives 0.
    /// </summary>
    public static class InventoryAccess { public static int Count(Inventory inventory,string name,int quality)=>inventory.GetAllItems().Where(i=>i.m_shared.m_name==name&&i.m_quality==quality).Sum(i=>i.m_stack); }

    public sealed class NativeFilterStrip : MonoBehaviour
    {
        private const float RowHeight = 30f;
        private TMP_InputField search;
        private int selectedTab = -1;
        public bool IsTyping => search && search.isFocused;

        public void Build(InventoryGui gui, float width, string[] labels, Func<int, Sprite> icon, Action<string, int> changed, TMP_InputField searchTemplate, int firstRow, int secondRow)
        {
            var root = (RectTransform)transform;
            search = searchTemplate ? Instantiate(searchTemplate.gameObject, root, false).GetComponent<TMP_InputField>()
                : new GameObject("Search", typeof(RectTransform), typeof(TMP_InputField)).GetComponent<TMP_InputField>();
            Place((RectTransform)search.transform, 0, 0, width);
            search.onValueChanged.AddListener(text => changed(text, selectedTab));
            for (int i = 0; i < labels.Length && i < firstRow + secondRow; i++)
            {
                // Tabs fill row 1 up to firstRow, then row 2, and each row divides width evenly:
                // with width 300 and firstRow 3, tab 1 sits at x 100 and is 100 wide. Labels past
                // firstRow+secondRow get no button.
                int row = i < firstRow ? 1 : 2, count = row == 1 ? firstRow : secondRow, index = i;
                var button = new GameObject(labels[i], typeof(RectTransform), typeof(Image), typeof(Button));
                button.GetComponent<Image>().sprite = icon(i);
                Place((RectTransform)button.transform, row, (row == 1 ? i : i - firstRow) * width / count, width / count);
                button.GetComponent<Button>().onClick.AddListener(() => { selectedTab = index; changed(search.text, index); });
            }
        }

        private void Place(RectTransform rect, int row, float x, float width)
        {
            rect.SetParent(transform, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            rect.sizeDelta = new Vector2(width - 2, RowHeight - 2);
            // x is shifted by half the strip's own sizeDelta.x, so on a 300-wide strip a tab at x
            // 100 gets anchored x -50. Row r sits r×30 lower, and the 2-unit shrink leaves a gap
            // between neighbours.
            rect.anchoredPosition = new Vector2(x - ((RectTransform)transform).sizeDelta.x / 2, -row * RowHeight);
        }
    }
}
