/*
 * WCF service contract through which clients read a DateTime version, a string dictionary of file
 * hashes, and a string pair for a list of files.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace IUpdate
{
    [ServiceContract]
    public interface IUpdateSer
    {
        [OperationContract]
        DateTime GetVersion();

        [OperationContract]
        Dictionary<string, string> GetFilesHash();

        // update package by changed files
        [OperationContract]
        KeyValuePair<string, string> GetPackage(string[] files);
    }
}
