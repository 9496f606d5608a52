// Does the host's part at start: it loads the plug-in by constructing its IFrontPlugin class.
public static class Program {
    public static void Main() {
        new Resto.Front.Api.EvreLixBankPlugin.EvreLixBankPlugin();
    }
}
