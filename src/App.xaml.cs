namespace ReachQ;

public partial class App : System.Windows.Application { }
