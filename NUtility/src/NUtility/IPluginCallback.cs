namespace NUtility
{
    public interface IPluginCallback
    {
        void PluginCallback(object source, string command, object args);
    }
}
