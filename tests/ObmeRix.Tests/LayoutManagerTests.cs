using ObmeRix;
using ObmeRix.Manager;
using ObmeRix.Setting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LayoutManagerTests
{
    [Theory]
    [InlineData(4, 0, 4, 4, "Valid")]
    [InlineData(2, 2, 4, 4, "Overlap")]
    [InlineData(30, 0, 4, 4, "Outside")]
    [InlineData(-1, 0, 1, 1, "Outside")]
    [InlineData(0, 4, 0, 4, "Outside")]
    public void CheckIfLayoutValid_AgainstOccupiedCells(int x, int y, int w, int h, string expected)
    {
        LayoutManager.initLayoutArray(32, 8);
        LayoutManager.UpdateLayoutArray(0, 0, 4, 4);
        Assert.Equal(expected, LayoutManager.CheckIfLayoutValid(x, y, w, h).ToString());
        LayoutManager.ResetLayoutArray(0, 0, 4, 4);
        Assert.True(LayoutManager.CheckIfLayoutEmpty());
    }

    [Fact]
    public void PageElements_AddReplaceUpdateRemove()
    {
        var setting = new MacroKeySetting();
        LayoutManager.AddMacrokeyComponent("Photoshop", new element(MacrokeyComponentType.Dial, "1", 0, 0, 4, 4), ref setting);
        LayoutManager.AddMacrokeyComponent("photoshop", new element(MacrokeyComponentType.Button, "2", 4, 0, 2, 2), ref setting);
        LayoutManager.AddMacrokeyComponent("Photoshop", new element(MacrokeyComponentType.Dial, "1", 0, 4, 4, 4), ref setting);
        var page = Assert.Single(setting.pages);
        Assert.Equal(new[] { "0", "4", "4", "4" }, page.elements[0].rect);
        Assert.Equal("3", page.elements[1].component);

        LayoutManager.UpdateMacrokeyComponent("PHOTOSHOP", "2", 8, 2, 2, 4, ref setting);
        Assert.Equal(new[] { "8", "2", "2", "4" }, setting.pages[0].elements[1].rect);

        LayoutManager.RemoveMacrokeyComponent("Photoshop", 8, 2, ref setting);
        Assert.Equal("1", Assert.Single(setting.pages[0].elements).id);
        LayoutManager.RemoveMacrokeyComponent("Photoshop", ref setting);
        Assert.Empty(setting.pages[0].elements);
    }
}
