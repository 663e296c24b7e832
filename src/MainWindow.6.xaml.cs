namespace RaldaVik;

public sealed partial class MainWindow
{
}
