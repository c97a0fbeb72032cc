// Stand-in for iProg, the host program that the updater opens; it only reports where it was started.
static class IProg {
    static void Main(){System.Console.WriteLine("iProg stand-in started in "+System.AppDomain.CurrentDomain.BaseDirectory);}
}
