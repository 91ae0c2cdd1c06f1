using System.Windows.Controls;

namespace QuestCastingTool.Pages
{
    public partial class InstallAppPage : Page
    {
        private readonly AdbHelper _adbHelper;

        public InstallAppPage(AdbHelper adbHelper)
        {
            InitializeComponent();
            _adbHelper = adbHelper;
        }
    }
}
