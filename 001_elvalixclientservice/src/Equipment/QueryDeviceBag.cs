using System.Collections.Generic;

namespace daldenia.Equipment
{
    public class QueryDeviceBag
    {
        public List<string> Uuids { get; private set; } = new List<string>();

        public int Add(string uuid)
        {
            var index = this.Uuids.IndexOf(uuid);
            if (index != -1)
            {
                return index;
            }

            this.Uuids.Add(uuid);
            return this.Uuids.Count - 1;
        }
    }
}
