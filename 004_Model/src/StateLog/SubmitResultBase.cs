/*
 * Holds only a status list, created empty so callers can append to it without a null check.
 */
#region using

using System.Collections.Generic;
using Model;

#endregion

namespace Model.StateLog
{
    /// <summary>
    /// 操作结果
    /// </summary>
    public class SubmitResultBase
    {
        public List<State> StateList = new List<State>();
    }
}
