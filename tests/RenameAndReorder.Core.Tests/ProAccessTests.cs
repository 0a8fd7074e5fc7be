/*
 * Checks how ProAccessService gates features: AiCameraMatching reports PurchasesBeingSetUp and
 * Require throws for it, every other PhotoAppFeature value passes both Check and Require, and an
 * undefined enum value is rejected.
 */
namespace RenameAndReorder.Core.Tests;

public class ProAccessTests
{
    [Fact]
    public void OnlyAiCameraMatchingIsRefusedAndTheFreeToolsStayOpen()
    {
        var access = new ProAccessService();
        Assert.Equal(ProAccessState.PurchasesBeingSetUp, access.Check(PhotoAppFeature.AiCameraMatching).State);
        Assert.Throws<ProAccessUnavailableException>(() => access.Require(PhotoAppFeature.AiCameraMatching));
        foreach (var feature in Enum.GetValues<PhotoAppFeature>().Where(f => f != PhotoAppFeature.AiCameraMatching))
        {
            Assert.True(access.Check(feature).CanUse);
            access.Require(feature);
        }
        Assert.Throws<ArgumentOutOfRangeException>(() => access.Check((PhotoAppFeature)99));
    }
}
