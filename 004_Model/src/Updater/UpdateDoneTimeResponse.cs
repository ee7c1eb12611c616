/*
 * Models the reply to an update-done report as a ResultInfo code and message plus a status list
 * that starts empty.
 */
using System.Collections.Generic;

namespace Model.Updater
{
    public class UpdateDoneTimeResponse
    {
        public ResultInfo ResultData { get; set; }

        public List<State> StateList = new List<State>();
    }

    public class ResultInfo
    {
        public int ResultType { get; set; }

        public string ResultMessage { get; set; }
    }
}
