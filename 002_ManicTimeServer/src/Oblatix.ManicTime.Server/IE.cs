namespace Oblatix.ManicTime.Server
{
    public interface IE
    {
        string E(string value);
        string D(string value);
        string DOrNull(string value);
    }
}
