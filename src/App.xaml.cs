using System.Windows;

namespace IxneTix {
    public partial class App : System.Windows.Application {


    }
}
