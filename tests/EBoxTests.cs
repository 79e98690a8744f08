using System.Windows.Forms;
using Xunit;

namespace ObnoNo.Tests
{
    public class EBoxTests
    {
        [Fact]
        public void FormLoadsItsIconFromTheResources()
        {
            using (var form = new EBox())
            {
                Assert.Equal("FrmEBox", form.Text);
                Assert.Equal(16, form.Icon.Width);
            }
        }
    }
}
