// Stand-in for the program being updated: served by the update-server stand-in as its new version.
using System.Windows.Forms;

static class NewVersion
{
    static void Main()
    {
        MessageBox.Show("3.0.0.5 已启动。", "NewVersion");
    }
}
