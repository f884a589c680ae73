using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace OceanDrive {
    public class MainFormTests {
        [Fact]
        public void StartsWithItsFourPages() {
            using (MainForm form = new MainForm(new string[0])) {
                List<Panel> pages = Shared.Get<List<Panel>>(form, "pages");
                List<Button> navigation = Shared.Get<List<Button>>(form, "navigation");
                Assert.Equal(4, pages.Count);
                Assert.Equal(new[] { "Play", "Graphics & system", "Files", "Updates" }, navigation.ConvertAll(b => b.Text));
            }
        }
    }
}
