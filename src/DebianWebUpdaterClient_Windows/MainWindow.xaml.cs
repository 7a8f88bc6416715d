using System.Windows;
using System.Windows.Controls;

namespace DebianWebUpdaterClient_Windows
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // The update runs on its own thread, so this window stays responsive; that thread
            // later shuts the application down.
            Title = ProjectModel.Name;
            // Создаем новый поток для обновления
            ProjectModel.UpdateThread();
        }
    }
}
