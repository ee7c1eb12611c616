/*
 * Pairs a list of State entries with a SubmitInfo result, and both start non-null.
 */
using System.Collections.Generic;

namespace Model.ReturnData
{
    public class SubmitResult
    {
        public List<State> StateList = new List<State>();
        public SubmitInfo ResultData = new SubmitInfo();
    }
}
