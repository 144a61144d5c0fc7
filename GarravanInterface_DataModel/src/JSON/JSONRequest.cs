/*
 * Holds one parsed JSON-RPC call as read-only values: the Url, the method split into ClassName and
 * Methode, the params as strings, and the numeric id that JSONAction writes back into its
 * response.
 */
using System.Collections.Generic;

namespace GarravanInterface_DataModel.JSON
{
    /// <summary> a JSON-RPC request: "method": "ClassName.Methode" </summary>
    public class JSONRequest
    {
        public JSONRequest(string url, string className, string methode, List<string> paramz, int id)
        {
            Url = url;
            ClassName = className;
            Methode = methode;
            Params = paramz;
            Id = id;
        }

        public string Url { get; private set; }
        public string ClassName { get; private set; }
        public string Methode { get; private set; }
        public List<string> Params { get; private set; }
        public int Id { get; private set; }
    }
}
