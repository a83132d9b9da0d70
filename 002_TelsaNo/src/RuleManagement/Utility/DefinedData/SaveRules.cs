using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace BRIVERIA.Galteno.RuleManagement.Utility.DefinedData
{
    /// <summary>
    /// Persisted rule set, with rule lists grouped under string keys.
    /// </summary>
    class SaveRules
    {
        public string Version { get; set; }
        public ConcurrentDictionary<string, List<FileManagerRule>> ExplicitFMRulesDict { get; set; }
    }
}
