using System.Collections.Generic;
using Model.ReturnData;

namespace Model.ReturnData
{
    /// <summary>
    /// SubmitDeviceOperation操作返回结果
    /// </summary>
    [System.Serializable]
    public class SubmitDeviceOperationResult
    {
        #region Fields(字段)

        /// <summary>
        /// 操作状态
        /// </summary>
        public List<State> StateList = new List<State>();

        /// <summary>
        /// 返回的数据
        /// </summary>
        public SubmitDeviceOperation ResultData = new SubmitDeviceOperation();

        #endregion

    }
}
