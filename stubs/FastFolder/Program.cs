// Stand-in for FastFolder.exe, the Disk Space Analyzer itself, which is built elsewhere.
// Setup installs and starts it; it only opens a window that says what it is.
using System.Windows.Forms;

static class Program
{
    static void Main()
    {
        var form = new Form { Text = "FastFolder (stand-in)", Width = 420, Height = 160 };
        form.Controls.Add(new Label
        {
            Text = "This window stands in for FastFolder Disk Space Analyzer.",
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
        });
        Application.Run(form);
    }
}
