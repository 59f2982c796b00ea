/*
 * Builds a UI grid under this RectTransform from label lists and styles. Refresh, called from
 * Start or by other code after changing the lists, destroys existing children and rebuilds
 * everything. Each cell gets a background and a text child, then black vertical and horizontal
 * bars are added as grid lines. The first column shows rows labels, the first row shows columns
 * labels, and data fills the rest by column.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TableCreator : MonoBehaviour
{
	/// <summary>
	/// columnStyle styles the first column (row labels) and sets the widths, rowStyle styles the
	/// first row (column headers) and sets the row height, and dataStyle styles every other cell.
	/// </summary>
	[Serializable]
	public class TableStyle
	{
		[Serializable]
		public class Style
		{
			public bool fontBold;

			public Color color = Color.black;

			public Color background = Color.white;

			public int fontSize = 18;
		}

		[Serializable]
		public class ColumnStyle : Style
		{
			public float firstColumnWidth = 128f;

			public float width = 32f;
		}

		[Serializable]
		public class RowStyle : Style
		{
			public float height = 20f;
		}

		public ColumnStyle columnStyle;

		public RowStyle rowStyle;

		public Style dataStyle;

		public Font font;
	}

	[Serializable]
	public class Column
	{
		public List<string> values = new List<string>();
	}

	/// <summary>
	/// Index 0 of columns and of rows is the corner cell's slot; the corner cell actually displays
	/// rows[0] in columnStyle.
	/// </summary>
	public List<string> columns = new List<string>();

	public List<Column> data = new List<Column>();

	public List<string> rows = new List<string>();

	public TableStyle tableStyle;

	private void Start()
	{
		Refresh();
	}

	private void Update()
	{
	}

	public void Refresh()
	{
		GenerateStructure();
	}

	private void GenerateStructure()
	{
		// Children are removed from the last index down. Destroy is deferred to the end of the
		// frame, so old children still exist alongside the new ones for that frame.
		for (int num = base.transform.childCount - 1; num >= 0; num--)
		{
			UnityEngine.Object.Destroy(base.transform.GetChild(num).gameObject);
		}
		// Total width is the first column plus the rest, e.g. 4 columns at 32 with a first column
		// of 128 gives 3 × 32 + 128 = 224; height is rows × row height.
		float x = (float)(columns.Count - 1) * tableStyle.columnStyle.width + tableStyle.columnStyle.firstColumnWidth;
		float y = (float)rows.Count * tableStyle.rowStyle.height;
		base.transform.GetComponent<RectTransform>().sizeDelta = new Vector2(x, y);
		for (int i = 0; i < columns.Count; i++)
		{
			for (int j = 0; j < rows.Count; j++)
			{
				// Left edge of column i: 0 for i = 0, firstColumnWidth for i = 1, and
				// firstColumnWidth + (i - 1) × width after that, e.g. 128, 160, 192.
				float num = ((i != 0) ? ((i == 1) ? tableStyle.columnStyle.firstColumnWidth : ((float)(i - 1) * tableStyle.columnStyle.width + tableStyle.columnStyle.firstColumnWidth)) : 0f);
				// Rows go downward from the top-left anchor, so row j sits at -j × height.
				float num2 = (float)(-j) * tableStyle.rowStyle.height;
				GameObject obj = new GameObject("bg_" + i + "_" + j)
				{
					transform = 
					{
						parent = base.transform
					}
				};
				RectTransform rectTransform = obj.AddComponent<RectTransform>();
				rectTransform.anchorMin = new Vector2(0f, 1f);
				rectTransform.anchorMax = new Vector2(0f, 1f);
				rectTransform.pivot = new Vector2(0f, 1f);
				rectTransform.anchoredPosition = new Vector2(num, num2);
				rectTransform.sizeDelta = new Vector2((i == 0) ? tableStyle.columnStyle.firstColumnWidth : tableStyle.columnStyle.width, tableStyle.rowStyle.height);
				Image image = obj.AddComponent<Image>();
				// The first column's background wins over the first row's, so the corner cell uses
				// columnStyle.
				if (i == 0)
				{
					image.color = tableStyle.columnStyle.background;
				}
				else if (j == 0)
				{
					image.color = tableStyle.rowStyle.background;
				}
				else
				{
					image.color = tableStyle.dataStyle.background;
				}
				// The text object is created after the background, so it is a later sibling and
				// draws on top of it.
				GameObject obj2 = new GameObject("text_" + i + "_" + j)
				{
					transform = 
					{
						parent = base.transform
					}
				};
				RectTransform rectTransform2 = obj2.AddComponent<RectTransform>();
				rectTransform2.anchorMin = new Vector2(0f, 1f);
				rectTransform2.anchorMax = new Vector2(0f, 1f);
				rectTransform2.pivot = new Vector2(0f, 1f);
				rectTransform2.anchoredPosition = new Vector2(num, num2);
				rectTransform2.sizeDelta = new Vector2((i == 0) ? tableStyle.columnStyle.firstColumnWidth : tableStyle.columnStyle.width, tableStyle.rowStyle.height);
				Text text = obj2.AddComponent<Text>();
				text.font = tableStyle.font;
				text.alignment = TextAnchor.MiddleCenter;
				text.supportRichText = true;
				if (i == 0)
				{
					text.color = tableStyle.columnStyle.color;
					text.fontSize = tableStyle.columnStyle.fontSize;
					if (tableStyle.columnStyle.fontBold)
					{
						text.fontStyle = FontStyle.Bold;
					}
					text.text = rows[j];
				}
				else if (j == 0)
				{
					text.color = tableStyle.rowStyle.color;
					text.fontSize = tableStyle.rowStyle.fontSize;
					if (tableStyle.rowStyle.fontBold)
					{
						text.fontStyle = FontStyle.Bold;
					}
					text.text = columns[i];
				}
				else
				{
					text.color = tableStyle.dataStyle.color;
					text.fontSize = tableStyle.dataStyle.fontSize;
					if (tableStyle.dataStyle.fontBold)
					{
						text.fontStyle = FontStyle.Bold;
					}
					// Cells with no matching data column or value, such as a Column shorter than
					// the row count, are left blank instead of stopping the build.
					try
					{
						text.text = data[i - 1].values[j - 1];
					}
					catch (Exception)
					{
						text.text = "";
					}
				}
			}
		}
		// One bar per column boundary, so columns.Count + 1 bars including the outer left and
		// right edges.
		for (int k = 0; k < columns.Count + 1; k++)
		{
			GameObject obj3 = new GameObject("verticalBar_" + k)
			{
				transform = 
				{
					parent = base.transform
				}
			};
			RectTransform component = obj3.AddComponent<RectTransform>();
			component.anchorMin = new Vector2(0f, 0f);
			component.anchorMax = new Vector2(0f, 1f);
			RectTransform rectTransform3 = component;
			float x2;
			switch (k)
			{
			default:
				x2 = tableStyle.columnStyle.firstColumnWidth + (float)(k - 1) * tableStyle.columnStyle.width;
				break;
			case 0:
				x2 = 0f;
				break;
			case 1:
				x2 = tableStyle.columnStyle.firstColumnWidth;
				break;
			}
			rectTransform3.anchoredPosition = new Vector2(x2, 0f);
			// With anchors spanning the full height, a zero height delta makes each bar full
			// height and 2 units wide.
			component.sizeDelta = new Vector2(2f, 0f);
			obj3.AddComponent<Image>().color = Color.black;
		}
		// Bars sit at fractions of the height, e.g. 4 rows give anchors at 0, 0.25, 0.5, 0.75 and
		// 1.
		for (int l = 0; l < rows.Count + 1; l++)
		{
			float num3 = (float)l / (float)rows.Count;
			GameObject obj4 = new GameObject("horizontalBar_" + l)
			{
				transform = 
				{
					parent = base.transform
				}
			};
			RectTransform rectTransform4 = obj4.AddComponent<RectTransform>();
			rectTransform4.anchorMin = new Vector2(0f, num3);
			rectTransform4.anchorMax = new Vector2(1f, num3);
			rectTransform4.anchoredPosition = Vector2.zero;
			rectTransform4.sizeDelta = new Vector2(0f, 2f);
			obj4.AddComponent<Image>().color = Color.black;
		}
	}
}
