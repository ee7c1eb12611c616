using Model.Updater;

namespace Model.StateLog
{
    /// <summary>
    /// 获取最近2次Octopus清机时间
    /// </summary>
    public class OctopusUploadRequest : RequestBase
    {
      
    }
}
