/*
 * Reuses ResultInfo, with a status list that starts empty.
 */
using System.Collections.Generic;

namespace Model.Updater
{
    public class UpdateReceiveTimeResponse
    {
        public ResultInfo ResultData { get; set; }

        public List<State> StateList = new List<State>();
    }
}
