/*
 * Checks that a config holding a Chinese difficulty section and a legacy English MaxDistance key
 * loads with the value moved to the Chinese key and its description, the old key removed, and
 * controllers attached.
 */
using System.IO;
using Xunit;

namespace FateBound.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadBindsChineseKeysMigratesLegacyOnesAndPatchesCharacters()
        {
            using (var w = new World("[命运绑定]\n难度 = Custom\n\n[FateBound]\nMaxDistance = 44\n"))
            {
                // Both characters join after loading, and each must still get a controller.
                Character a = w.Join(0, 0, 0), b = w.Join(4, 0, 0);

                string cfg = w.ConfigText;
                Assert.Contains("最大锁链距离 = 44", cfg);
                Assert.Contains("## 命运锁链的最大距离(米)。", cfg);
                Assert.Contains("[命运绑定.拉人]", cfg);
                Assert.DoesNotContain("MaxDistance", cfg);
                Assert.Equal(44f, Plugin.MaxDistance.Value);
                Assert.NotNull(a.GetComponent<FateBoundController>());
                Assert.NotNull(b.GetComponent<FateBoundController>());
            }
        }
    }
}
