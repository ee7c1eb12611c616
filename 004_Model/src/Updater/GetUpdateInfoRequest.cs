namespace Model.Updater
{
    /// <summary>
    /// 获取设备更新请求
    /// </summary>
    public class GetUpdateInfoRequest : RequestBase
    {
        
    }
}
