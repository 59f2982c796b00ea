/*
 * Turns recorded trial results from Variables into label and cell lists for two TableCreator
 * grids, then shows and refreshes them. Each fill method returns early when this manager is
 * inactive. Each method builds numbered trial columns and one row per acuity, duration or
 * velocity. A trial's cell is marked at its matching row and left blank elsewhere. SVA and PTT use
 * one table and hide table_1.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Solvira;

/// <summary>
/// Fills the two result tables from recorded trials. GST and DVA use table_1 for the opposite
/// direction.
/// </summary>
public class TablesManager : Singleton<TablesManager>
{
	public TableCreator table_0;

	public TableCreator table_1;

	private void Start()
	{
		// Both grids stay hidden until one of the fill methods runs.
		table_0.gameObject.SetActive(value: false);
		table_1.gameObject.SetActive(value: false);
	}

	public void SVA_Table()
	{
		if (!base.gameObject.activeInHierarchy)
		{
			return;
		}
		// Trial columns are padded to a multiple of 10 with at least one spare, e.g. 9 results
		// give 10 columns and 10 results give 20.
		int num = Mathf.CeilToInt((float)(1 + Variables.values.sva.rawResults.Count) / 10f) * 10;
		List<string> list = new List<string> { "VALUES" };
		for (int i = 0; i < num; i++)
		{
			list.Add((i + 1).ToString("F0"));
		}
		List<string> list2 = new List<string> { "VALUES" };
		// Fourteen row labels, from 1.0 down to -0.3 logMAR in steps of 0.1.
		for (int num2 = 10; num2 >= -3; num2--)
		{
			list2.Add(((float)num2 / 10f).ToString("F1") + " logMAR");
		}
		table_0.columns = list;
		table_0.rows = list2;
		table_0.data = new List<TableCreator.Column>();
		for (int j = 0; j < Variables.values.sva.rawResults.Count; j++)
		{
			TableCreator.Column column = new TableCreator.Column();
			// One value per row label, from 1.0 down to -0.3 logMAR.
			for (int num3 = 10; num3 >= -3; num3--)
			{
				// Acuity is rounded to the nearest tenth before matching, e.g. 0.34 becomes 3 and
				// marks the 0.3 row; values outside 1.0 to -0.3 leave the column blank.
				if ((float)num3 == Mathf.Round(Variables.values.sva.rawResults[j].visualAcuity * 10f))
				{
					column.values.Add(Variables.values.sva.rawResults[j].result ? "<color=#00A000>OK</color>" : "<color=#880000>X</color>");
				}
				else
				{
					column.values.Add("");
				}
			}
			table_0.data.Add(column);
		}
		table_0.gameObject.SetActive(value: true);
		table_0.Refresh();
		table_1.gameObject.SetActive(value: false);
	}

	public void PPT_Table()
	{
		if (!base.gameObject.activeInHierarchy)
		{
			return;
		}
		int num = Mathf.CeilToInt((float)(1 + Variables.values.ptt.rawResults.Count) / 10f) * 10;
		List<string> list = new List<string> { "VALUES" };
		for (int i = 0; i < num; i++)
		{
			list.Add((i + 1).ToString("F0"));
		}
		// Rows are these 16 durations in ms. A result marks a row only on an exact match, so other
		// durations leave the trial's column empty.
		int[] array = new int[16]
		{
			1000, 700, 500, 300, 250, 200, 150, 100, 90, 80,
			70, 60, 50, 40, 30, 20
		};
		List<string> list2 = new List<string> { "VALUES" };
		for (int j = 0; j < array.Length; j++)
		{
			list2.Add(array[j] + "ms");
		}
		table_0.columns = list;
		table_0.rows = list2;
		table_0.data = new List<TableCreator.Column>();
		for (int k = 0; k < Variables.values.ptt.rawResults.Count; k++)
		{
			TableCreator.Column column = new TableCreator.Column();
			for (int l = 0; l < array.Length; l++)
			{
				if (array[l] == Variables.values.ptt.rawResults[k].visualProcessingTime)
				{
					column.values.Add(Variables.values.ptt.rawResults[k].result ? "<color=#00A000>OK</color>" : "<color=#880000>X</color>");
				}
				else
				{
					column.values.Add("");
				}
			}
			table_0.data.Add(column);
		}
		table_0.gameObject.SetActive(value: true);
		table_0.Refresh();
		table_1.gameObject.SetActive(value: false);
	}

	public void GST_Table()
	{
		if (!base.gameObject.activeInHierarchy)
		{
			return;
		}
		ProtocolManager.TestInfo currentTest = ProtocolManager.CurrentTest;
		// A missing current test counts as movement 0. The direction is (movement - 1) × 2, so
		// movement 1 gives 0 and movement 2 gives 2.
		int num = ((currentTest == null) ? 0 : ((int)currentTest.movement));
		ProtocolManager.Direction direction = (ProtocolManager.Direction)((num - 1) * 2);
		// The partner direction pairs even and odd values: an even value gets +1 and an odd one
		// gets -1.
		ProtocolManager.Direction direction2 = (ProtocolManager.Direction)(((int)direction % 2 == 0) ? ((int)direction + 1) : ((int)direction - 1));
		// The column count comes from all results, although each table lists only the trials of
		// its own direction.
		int num2 = Mathf.CeilToInt((float)(1 + Variables.values.gst.rawResults.Count) / 10f) * 10;
		List<string> list = new List<string> { direction.ToString() };
		for (int i = 0; i < num2; i++)
		{
			list.Add((i + 1).ToString("F0"));
		}
		List<string> list2 = new List<string> { direction.ToString() };
		// Velocity rows run in steps of 10 °/s: 10 to 150 (15 rows) normally, or 70 to 300 (24
		// rows) with highPerformances.
		for (int num3 = (Variables.highPerformances ? 70 : 10); num3 <= (Variables.highPerformances ? 300 : 150); num3 += 10)
		{
			list2.Add(num3 + " °/s");
		}
		// Copies are given to table_0 so that relabelling list[0] for table_1 below leaves
		// table_0's headers unchanged.
		table_0.columns = new List<string>(list);
		table_0.rows = new List<string>(list2);
		table_0.data = new List<TableCreator.Column>();
		list[0] = (list2[0] = direction2.ToString());
		table_1.columns = list;
		table_1.rows = list2;
		table_1.data = new List<TableCreator.Column>();
		List<Variables.Values.GST.RawResult> list3 = Variables.values.gst.rawResults.FindAll((Variables.Values.GST.RawResult x) => x.direction == (int)direction);
		for (int j = 0; j < list3.Count; j++)
		{
			TableCreator.Column column = new TableCreator.Column();
			for (int num4 = (Variables.highPerformances ? 70 : 10); num4 <= (Variables.highPerformances ? 300 : 150); num4 += 10)
			{
				if (num4 == list3[j].targetVelocity)
				{
					// A success shows the achieved speed as a positive whole number, e.g. -87.6
					// shows as 88; a failure shows X.
					column.values.Add(list3[j].result ? ("<color=#00A000>" + Mathf.Abs(Mathf.RoundToInt(list3[j].achievedVelocity)) + "</color>") : "<color=#880000>X</color>");
				}
				else
				{
					column.values.Add("");
				}
			}
			table_0.data.Add(column);
		}
		List<Variables.Values.GST.RawResult> list4 = Variables.values.gst.rawResults.FindAll((Variables.Values.GST.RawResult x) => x.direction == (int)direction2);
		for (int k = 0; k < list4.Count; k++)
		{
			TableCreator.Column column2 = new TableCreator.Column();
			for (int num5 = (Variables.highPerformances ? 70 : 10); num5 <= (Variables.highPerformances ? 300 : 150); num5 += 10)
			{
				if (num5 == list4[k].targetVelocity)
				{
					column2.values.Add(list4[k].result ? ("<color=#00A000>" + Mathf.Abs(Mathf.RoundToInt(list4[k].achievedVelocity)) + "</color>") : "<color=#880000>X</color>");
				}
				else
				{
					column2.values.Add("");
				}
			}
			table_1.data.Add(column2);
		}
		table_0.gameObject.SetActive(value: true);
		table_0.Refresh();
		table_1.gameObject.SetActive(value: true);
		table_1.Refresh();
	}

	public void DVA_Table()
	{
		if (base.gameObject.activeInHierarchy)
		{
			ProtocolManager.TestInfo currentTest = ProtocolManager.CurrentTest;
			int num = ((currentTest == null) ? 0 : ((int)currentTest.movement));
			ProtocolManager.Direction direction = (ProtocolManager.Direction)((num - 1) * 2);
			// The method continues only for an even direction, whose partner is the next value.
			if ((int)direction % 2 != 0)
			{
				return;
			}
			ProtocolManager.Direction direction2 = direction + 1;
			int num2 = Mathf.CeilToInt((float)(1 + Variables.values.dva.rawResults.Count) / 10f) * 10;
			List<string> list = new List<string> { direction.ToString() };
			for (int i = 0; i < num2; i++)
			{
				list.Add((i + 1).ToString("F0"));
			}
			// Acuity rows as in SVA_Table, from 1.0 down to -0.3 logMAR.
			List<string> list2 = new List<string> { direction.ToString() };
			for (int num3 = 10; num3 >= -3; num3--)
			{
				list2.Add(((float)num3 / 10f).ToString("F1") + " logMAR");
			}
			// table_0 gets copies because the shared lists are relabelled with the partner
			// direction for table_1.
			table_0.columns = new List<string>(list);
			table_0.rows = new List<string>(list2);
			table_0.data = DVA_Columns(direction);
			list[0] = (list2[0] = direction2.ToString());
			table_1.columns = list;
			table_1.rows = list2;
			table_1.data = DVA_Columns(direction2);
			table_0.gameObject.SetActive(value: true);
			table_0.Refresh();
			table_1.gameObject.SetActive(value: true);
			table_1.Refresh();
		}
	}

	/// <summary>
	/// One column per trial in the direction, marked at its acuity row: OK on success, X on failure.
	/// </summary>
	private List<TableCreator.Column> DVA_Columns(ProtocolManager.Direction direction)
	{
		List<TableCreator.Column> columns = new List<TableCreator.Column>();
		foreach (Variables.Values.DVA.RawResult result in Variables.values.dva.rawResults.FindAll((Variables.Values.DVA.RawResult x) => x.direction == (int)direction))
		{
			TableCreator.Column column = new TableCreator.Column();
			for (int num = 10; num >= -3; num--)
			{
				// Acuity is rounded to tenths to pick its row. A success shows OK and a failure
				// shows X; every other row is blank.
				column.values.Add(((float)num == Mathf.Round(result.visualAcuity * 10f)) ? (result.result ? "<color=#00A000>OK</color>" : "<color=#880000>X</color>") : "");
			}
			columns.Add(column);
		}
		return columns;
	}
}
