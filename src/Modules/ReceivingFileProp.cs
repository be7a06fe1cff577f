/*
 * Shape of the upload props JSON: Directorys holds a ReceivingPath list, and each entry gives one
 * target directory Path.
 */
using System.Collections.Generic;

namespace RalviTor.Src.Modules
{
    public class ReceivingFileProp
    {
        public ReceivingDirectorys Directorys { get; set; }
    }

    public class ReceivingDirectorys
    {
        public List<ReceivingPath> ReceivingPath { get; set; }
    }

    public class ReceivingPath
    {
        public string Path { get; set; }
    }
}
