using System.Windows.Controls;

namespace QuestCastingTool.Pages
{
    public partial class AppsManagePage : Page
    {
        private readonly AdbHelper _adbHelper;

        public AppsManagePage(AdbHelper adbHelper)
        {
            InitializeComponent();
            _adbHelper = adbHelper;
        }
    }
}
