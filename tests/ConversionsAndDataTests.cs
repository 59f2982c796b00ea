/*
 * Checks the logMAR conversions, the per-side records of test results and their average, and the
 * grid a table component builds from label and data lists. The table test drives a player loop of
 * its own. It resets the loop, creates and fills the component inside a Load callback, then runs
 * frames around a Refresh before reading the children.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ConversionsAndDataTests
{
    [Fact]
    public void Job17_ConversionsBetweenLogMarAndSizes()
    {
        // Minutes of arc grow as ten to the logMAR: 0 gives 1 and 1 gives 10.
        Assert.Equal(1f, Conversions.LogMarToMinutes(0), 4);
        Assert.Equal(10f, Conversions.LogMarToMinutes(1), 4);
        // Decimal acuity is ten to minus the logMAR, so 0.3 gives about 0.5012, and 0.5 maps back
        // to -log10(0.5) ≈ 0.30103.
        Assert.Equal(0.5012f, Conversions.LogMarToDecimals(0.3f), 3);
        Assert.Equal(0.30103f, Conversions.DecimalsToLogMar(0.5f), 4);
        // A logMAR of 1 is 10 minutes, which is 10/60 = 1/6 of a degree.
        Assert.Equal(1f / 6f, Conversions.LogMarToDegrees(1), 4);
        // 5 minutes of arc seen from 6 m: 5 * tan(1') * 6000 mm.
        Assert.Equal(8.727f, Conversions.LogMarToMillimeters(0, 6000), 2);
        // The pixel size is the millimetre size scaled by the third argument over the fourth, here
        // 300/84.
        Assert.Equal(8.727f * 300 / 84, Conversions.LogMarToPixels(0, 6000, 300, 84), 1);
        // Passing 10 as an extra argument doubles the millimetre size compared with the call
        // without it.
        Assert.Equal(Conversions.LogMarToMillimeters(0.5f, 3000) * 2, Conversions.LogMarToMillimeters(0.5f, 3000, 10), 3);
    }

    [Fact]
    public void Job18_TestDataSidesEasySizeAndAverage()
    {
        // The arguments, as the average below reads them, are static size, minimum duration, DVA
        // left and right, and GST left and right.
        var data = new TestData(0.5f, 120, 0.1f, 0.2f, 80, 90);
        // For this record, whose static size is 0.5, the easy static size is 0.7.
        Assert.Equal(0.7f, data.GetEasyStaticSize(), 4);
        Assert.Equal(0.2f, data.DVA.Get(TestData.Side.Right));
        Assert.Equal(0f, data.GST.Get(TestData.Side.Top));
        data.DVA.Set(TestData.Side.LTilt, 0.4f);
        data.GST.Set(TestData.Side.Bottom, 70);
        Assert.Equal(0.4f, data.DVA.Get(TestData.Side.LTilt));
        Assert.Equal(70f, data.GST.Get(TestData.Side.Bottom));
        // An undefined Side value reads -1 rather than throwing.
        Assert.Equal(-1f, data.GST.Get((TestData.Side)42));

        // Each field is the mean of the two records: (0.5+0.1)/2 = 0.3, (120+60)/2 = 90,
        // (80+100)/2 = 90, (90+110)/2 = 100.
        var average = TestData.Average(new List<TestData> { data, new TestData(0.1f, 60, 0.3f, 0.4f, 100, 110) });
        Assert.Equal(0.3f, average.PPT.static_size, 4);
        Assert.Equal(90f, average.PPT.min_duration, 4);
        Assert.Equal(0.2f, average.DVA.dynamic_size_left, 4);
        Assert.Equal(0.3f, average.DVA.dynamic_size_right, 4);
        Assert.Equal(90f, average.GST.max_velocity_left, 4);
        Assert.Equal(100f, average.GST.max_velocity_right, 4);
        // The tilt set on the first record is not carried into the average, which reads 0 there.
        Assert.Equal(0f, average.DVA.Get(TestData.Side.LTilt));
    }

    [Fact]
    public void AverageOfNoRecordIsNaN()
    {
        Assert.True(float.IsNaN(TestData.Average(new List<TestData>()).PPT.static_size));
    }

    [Fact]
    public void TableCreatorBuildsLabelledGridWithDataOffsetByOne()
    {
        PlayerLoop.Reset();
        TableCreator table = null;
        PlayerLoop.Load(() =>
        {
            var go = new GameObject("table");
            go.AddComponent<RectTransform>();
            table = go.AddComponent<TableCreator>();
            table.tableStyle = new TableCreator.TableStyle
            {
                columnStyle = new TableCreator.TableStyle.ColumnStyle(),
                rowStyle = new TableCreator.TableStyle.RowStyle(),
                dataStyle = new TableCreator.TableStyle.Style(),
            };
            table.columns = new List<string> { "VALUES", "1", "2" };
            table.rows = new List<string> { "VALUES", "0.1", "0.0" };
            table.data = new List<TableCreator.Column> { new TableCreator.Column { values = { "OK", "X" } } };
        });
        // Refresh comes after a first frame, once the component exists and its lists are filled,
        // and another frame follows before the grid is read.
        PlayerLoop.Frame(0.016f);
        table.Refresh();
        PlayerLoop.Frame(0.016f);

        // 3 x 3 backgrounds and texts, one more vertical bar than columns and one more horizontal bar than rows.
        Assert.Equal(9 + 9 + 4 + 4, table.transform.childCount);
        // Cell(i, j) takes the column first and the row second: Cell(2, 0) is the header "2" and
        // Cell(0, 1) the row label "0.1".
        Text Cell(int i, int j) => table.transform.Find("text_" + i + "_" + j).GetComponent<Text>();
        Assert.Equal("0.1", Cell(0, 1).text);
        Assert.Equal("VALUES", Cell(0, 0).text);
        Assert.Equal("2", Cell(2, 0).text);
        // Data column 0 lands in grid column 1, its values from row 1 down behind the labels; grid
        // column 2 has no data and stays empty.
        Assert.Equal("OK", Cell(1, 1).text);
        Assert.Equal("X", Cell(1, 2).text);
        Assert.Equal("", Cell(2, 1).text);
        // The first column is 128 wide, the others 32, and rows are 20 high, so column 2 starts at
        // 128 + 32 = 160 and row 2 at -2 × 20 = -40.
        Assert.Equal(new Vector2(160, -40), Cell(2, 2).rectTransform.anchoredPosition);
        Assert.Equal(new Vector2(128, 20), Cell(0, 2).rectTransform.sizeDelta);
        // The whole table is 128 + 2 × 32 = 192 by 3 × 20 = 60, and the last vertical bar sits on
        // its right edge at 192.
        Assert.Equal(new Vector2(2 * 32 + 128, 3 * 20), ((RectTransform)table.transform).sizeDelta);
        var bars = table.transform.Find("verticalBar_3").GetComponent<RectTransform>();
        Assert.Equal(128 + 2 * 32f, bars.anchoredPosition.x);
        Assert.Equal(1f / 3f, table.transform.Find("horizontalBar_1").GetComponent<RectTransform>().anchorMin.y, 4);
    }
}
