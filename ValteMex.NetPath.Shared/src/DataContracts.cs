using System.Collections.Generic;
using System.Resources;
using System.Runtime.Serialization;

namespace ValteMex.NetPath.Shared
{
    [DataContract(Name = "NetPathError", Namespace = "http://schemas.example/2008/NetPath")]
    public class NetPathError
    {
        [DataMember(Name = "Result", Order = 1)]
        public NetPathResultCode result;
        [DataMember(Name = "ErrorCode", Order = 1)]
        public NetPathCommonErrorCode code;
        [DataMember(Name = "Message", Order = 1)]
        public string message;
        
        public static ResourceManager Messages;

        public NetPathError()
        {
        }
        /// <summary>
        /// Messages must be assigned before this runs; the text comes from the resource key
        /// "strErr" plus the enum name, formatted with args.
        /// </summary>
        public NetPathError(NetPathCommonErrorCode code, NetPathResultCode result, params object[] args)
        {
            this.code = code;
            this.result = result;
            string s = Messages.GetString("strErr" + code.ToString());
            this.message = string.Format(s, args);
        }
    }

    [DataContract(Name = "NetPathResult", Namespace = "http://schemas.example/2008/NetPath")]
    public class NetPathResult
    {
        [DataMember(Name = "Result", Order = 1)]
        public NetPathResultCode Result;
        [DataMember(Name = "Errors", Order = 1)]
        public List<NetPathError> Errors = new List<NetPathError>();

        public NetPathResult()
        {
        }
        public NetPathResult(NetPathResultCode Result)
        {
            this.Result = Result;
        }

        // Quick shortcut to create new OK result.
        public static NetPathResult Success()
        {
            return new NetPathResult(NetPathResultCode.Ok);
        }

        // Add Error to the list. We will accumulate result as we add errors.
        // Result is set to the worst value that results from all additions.
        public void AddError(NetPathResultCode result, NetPathCommonErrorCode code, params object[] args)
        {
            NetPathError err = new NetPathError(code, result, args);
            // Keeps the numerically highest code seen, so the result never improves as errors are
            // added.
            if ((int)this.Result < (int)result)
                this.Result = result;
            this.Errors.Add(err);
        }

        // Checks whether specified code is contained in the list of errors.
        public bool HasError(NetPathCommonErrorCode Code)
        {
            // Compares only the error code; the result code of each entry is ignored.
            foreach (NetPathError err in this.Errors)
            {
                if (err.code == Code)
                    return true;
            }
            return false;
        }

        // Helper function to get all the error messages packed into one long string
        public string GetFullErrorText()
        {
            // Errors can be null after deserialization, since the field initializer is skipped
            // then.
            if (this.Errors == null)
                return "";
            string S = "";
            // Every message, the last one included, is followed by CRLF; no errors gives an empty
            // string.
            for (int i = 0; i < this.Errors.Count; i++)
                S = S + Errors[i].message + "\r\n";
            return S;
        }

        // Helper function to get all the error messages packed into one long string
        public string GetFullErrorHtml()
        {
            if (this.Errors == null)
                return "";
            string S = "";
            // Every message is followed by a break tag; messages are not HTML-encoded.
            for (int i = 0; i < this.Errors.Count; i++)
                S = S + Errors[i].message + "<br />";
            return S;
        }
    }
}
