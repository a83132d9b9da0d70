using BRIVERIA.Galteno.FileManager.Utility;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.RuleManagement.Utility.DefinedData;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BRIVERIA.Galteno.RuleManagement.Utility
{
    internal class RuleManager : GaltenoLog
    {
        private static Lazy<RuleManager> _lazyInst = new Lazy<RuleManager>(() => new RuleManager());

        public static RuleManager Instance { get { return _lazyInst.Value; } }

        private ConcurrentDictionary<string, List<FileManagerRule>> _explicitFMRulesDict = new ConcurrentDictionary<string, List<FileManagerRule>>();
        private object _explicitFMRulesDictLock = new object();
        private string _currentRev = "2.0";

        private readonly List<FileManagerRule> _staticFMRules = new List<FileManagerRule>()
        {
            new FileManagerRule()
            {
                Path = KnownFolders.GetPath(KnownFolder.Downloads) + Path.DirectorySeparatorChar,
                Rights = (int)(FileManagerRights.Read | FileManagerRights.Write | FileManagerRights.Get | FileManagerRights.Add | FileManagerRights.Delete),
                ApplyToSubdirectory = true,
                IsDirectory = true
            }
        };

        private readonly List<FileManagerRule> _implicitFMRules = new List<FileManagerRule>()
        {
            new FileManagerRule()
            {
                Path = "C:\\Windows\\",
                Rights = (int)(FileManagerRights.Deny),
                ApplyToSubdirectory = true,
                IsDirectory = true
            },
            new FileManagerRule()
            {
                Path = "C:\\Windows_old\\",
                Rights = (int)(FileManagerRights.Deny),
                ApplyToSubdirectory = true,
                IsDirectory = true
            },
            new FileManagerRule()
            {
                Path = "C:\\Program Files\\",
                Rights = (int)(FileManagerRights.Read | FileManagerRights.Write | FileManagerRights.Get),
                ApplyToSubdirectory = true,
                IsDirectory = true
            },
            new FileManagerRule()
            {
                Path = "C:\\Program Files (x86)\\",
                Rights = (int)(FileManagerRights.Read | FileManagerRights.Write | FileManagerRights.Get),
                ApplyToSubdirectory = true,
                IsDirectory = true
            },
            new FileManagerRule()
            {
                Path = "C:\\Users\\",
                Rights = (int)(FileManagerRights.Read | FileManagerRights.Write | FileManagerRights.Get),
                ApplyToSubdirectory = false,
                IsDirectory = true
            },
            new FileManagerRule()
            {
                Path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar,
                Rights = (int)(FileManagerRights.Deny),
                ApplyToSubdirectory = false,
                IsDirectory = true
            }
        };

        private RuleManager() {
            _implicitFMRules = _implicitFMRules.OrderBy(x => x.Path).ToList();
        }

        public FileManagerRules StaticFMRules
        {
            get
            {
                return new FileManagerRules()
                {
                    Rev = _currentRev,
                    Rules = _staticFMRules
                };
            }
        }

        public RuleResult VerifyPermission(FeatureType type, string clientCusid, string deviceID)
        {
            return RuleResult.Pass;
        }

        public bool CheckServiceEnable(FeatureType type)
        {

            bool ret = false;

            switch (type)
            {
                case FeatureType.FileManager:
                    
                    ret = true;
                    break;

                case FeatureType.Streaming:

                    ret = true;
                    break;

                case FeatureType.RemoteDesktop:

                    ret = true;
                    break;

                default:
                    LogDebug(string.Format("CheckServiceEnable() -> FeatureType not exist [{0}].", type));
                    break;
            }

            return ret;

        }

        public bool CheckCusidIsAllowed(string clientCusid)
        {
            return true;
        }

        public bool CheckDeviceBlocked(string clientCusid, string deviceID)
        {
            return false;
        }

        public FileManagerRules GetFMRulesByCusid(string cusid)
        {

            FileManagerRules ret = null;

            try
            {
                if (cusid == null || cusid.Length <= 0)
                {
                    return new FileManagerRules()
                    {
                        Rev = _currentRev,
                        Rules = new List<FileManagerRule>()
                    };
                }

                List<FileManagerRule> explicitRules;
                if (!_explicitFMRulesDict.TryGetValue(cusid, out explicitRules))
                {
                    explicitRules = new List<FileManagerRule>();
                    LogDebug("GetFMRulesByCusid() -> _explicitRules of [" + cusid + "] not found.");
                }

                ret = new FileManagerRules()
                {
                    Rev = _currentRev,
                    Rules = explicitRules
                };

            }
            catch (Exception ex)
            {
                LogCritical("GetFMRulesByCusid() -> Error occurs.", ex);
            }

            return ret;

        }

        public int AddOrUpdateFMRuleByCusid(string path, int rights, bool applyToSubdir, string cusid)
        {

            try
            {

                bool isDir = false;

                if (File.Exists(path))
                {
                    isDir = false;
                    path = path.TrimEnd(new char[] { '\\', '/', ' ' });
                }
                else if (Directory.Exists(path))
                {
                    isDir = true;
                    path = path.TrimEnd(new char[] { '\\', '/', ' ' }) + Path.DirectorySeparatorChar;
                }
                else
                {
                    return Result.PathNotExist;
                }

                string comparePath = path.ToLower();

                if (_staticFMRules.FirstOrDefault(x => comparePath == x.Path.ToLower()) != null)
                {
                    return Result.OperationNotAllowed;
                }

                var implicitRule = _implicitFMRules.FirstOrDefault(x => comparePath == x.Path.ToLower());
                if (implicitRule == null)
                {
                    implicitRule = _implicitFMRules.LastOrDefault(x => comparePath.StartsWith(x.Path.ToLower()) && x.ApplyToSubdirectory);
                }

                if (implicitRule != null)
                {
                    rights = rights & implicitRule.Rights;
                }

                if (cusid == null || cusid.Length <= 0)
                {
                    LogDebug("AddOrUpdateFMRuleByCusid() -> cusid is null or empty.");
                    return Result.CusidIsNullOrEmpty;
                }

                List<FileManagerRule> explicitRules;
                if (!_explicitFMRulesDict.TryGetValue(cusid, out explicitRules))
                {

                    CreateDefaultFMRules(cusid);
                    LogDebug("AddOrUpdateFMRuleByCusid() -> _explicitRules of [" + cusid + "] not found. Create Default Rules");

                    _explicitFMRulesDict.TryGetValue(cusid, out explicitRules);
                }

                lock (_explicitFMRulesDictLock)
                {

                    var explicitRule = explicitRules.FirstOrDefault(x => comparePath == x.Path.ToLower());

                    if (explicitRule != null)
                    {

                        if (((int)FileManagerRights.Get & explicitRule.Rights) == (int)FileManagerRights.Get && ((int)FileManagerRights.Get & rights) != (int)FileManagerRights.Get)
                        {
                            LogCritical("AddOrUpdateFMRuleByCusid() -> [Get] right is removed.");
                        }

                        if (((int)FileManagerRights.Add & explicitRule.Rights) == (int)FileManagerRights.Add && ((int)FileManagerRights.Add & rights) != (int)FileManagerRights.Add)
                        {
                            LogCritical("AddOrUpdateFMRuleByCusid() -> [Add] right is removed.");
                        }

                        if (rights == 0)
                        {
                            RemoveFMRuleByCusid(path, cusid);
                            return Result.Success;
                        }

                        explicitRule.Rights = rights;
                        explicitRule.ApplyToSubdirectory = applyToSubdir;
                    }
                    else
                    {

                        if (rights == 0)
                        {
                            return Result.Error;
                        }

                        explicitRules.Add(new FileManagerRule()
                        {
                            Path = path,
                            Rights = rights,
                            ApplyToSubdirectory = applyToSubdir,
                            IsDirectory = isDir
                        });

                        explicitRules = explicitRules.OrderBy(x => x.Path).ToList();

                    }

                }

            }
            catch (Exception ex)
            {
                LogCritical("AddOrUpdateFMRuleByCusid() -> Error occurs.", ex);
                return Result.Error;
            }

            return Result.Success;

        }

        public int RemoveFMRuleByCusid(string path, string cusid)
        {

            try
            {
                if (path == null || path.Length <= 0)
                {
                    return Result.PathNotExist;
                }

                string comparePath = path.ToLower();

                if (_staticFMRules.FirstOrDefault(x => comparePath == x.Path.ToLower()) != null)
                {
                    return Result.OperationNotAllowed;
                }

                if (cusid == null || cusid.Length <= 0)
                {
                    LogDebug("RemoveFMRuleByCusid() -> cusid is null or empty.");
                    return Result.CusidIsNullOrEmpty;
                }

                List<FileManagerRule> explicitRules;
                if (!_explicitFMRulesDict.TryGetValue(cusid, out explicitRules))
                {
                    LogDebug("RemoveFMRuleByCusid() -> _explicitRules of [" + cusid + "] not found.");
                    return Result.Error;
                }

                lock (_explicitFMRulesDictLock)
                {
                    var explicitRule = explicitRules.FirstOrDefault(x => comparePath == x.Path.ToLower());
                    if (explicitRule == null)
                    {
                        return Result.Error;
                    }

                    explicitRules.Remove(explicitRule);
                }

            }
            catch (Exception ex)
            {
                LogCritical("RemoveFMRuleByCusid() -> Error occurs.", ex);
                return Result.Error;
            }

            return Result.Success;

        }

        public int ResetFMRuleByCusid(string cusid)
        {
            
            try
            {
                if (cusid == null || cusid.Length <= 0)
                {
                    LogDebug("ResetFMRuleByCusid() -> cusid is null or empty.");
                    return Result.CusidIsNullOrEmpty;
                }

                List<FileManagerRule> explicitRules;
                if (!_explicitFMRulesDict.TryGetValue(cusid, out explicitRules))
                {

                    CreateDefaultFMRules(cusid);
                    LogDebug("ResetFMRuleByCusid() -> _explicitRules of [" + cusid + "] not found. Create Default Rules");

                }
                else
                {

                    lock (_explicitFMRulesDictLock)
                    {
                        if (explicitRules.Count > 0)
                        {
                            explicitRules.Clear();
                            LogDebug("ResetFMRuleByCusid() -> _explicitRules of [" + cusid + "] reset successfully.");
                        }
                        else
                        {
                            LogDebug("ResetFMRuleByCusid() -> _explicitRules of [" + cusid + "] is empty. Do nothing.");
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                LogCritical("ResetFMRuleByCusid() -> Error occurs.", ex);
                return Result.Error;
            }

            return Result.Success;

        }

        public bool CreateDefaultFMRules(string cusid)
        {
            
            if (cusid == null || cusid.Length <= 0)
            {
                LogDebug("CreateDefaultFMRules() -> cusid is null or empty.");
                return false;
            }

            var explicitRules = new List<FileManagerRule>();

            if (!_explicitFMRulesDict.TryAdd(cusid, explicitRules))
            {
                LogDebug("CreateDefaultFMRules() -> Error occurs while TryAdd to _explicitFMRulesDict.");
                return false;
            }

            return true;

        }

        public PathItemsContainer GetShareItemsByCusid(int limit, int offset, string cusid)
        {

            LogDebug("GetShareItemsByCusid() -->");
            LogDebug(string.Format("Request to get shared paths with limit [{0}] and offset [{1}] for cusid [{2}]", limit, offset, cusid));

            var ret = new PathItemsContainer()
            {
                Limit = limit,
                Offset = offset,
                TotalCount = 0,
                Order = OrderType.AscByName,
                ItemsCount = 0,
                PathItems = null
            };

            try
            {

                var pathItems = new List<PathItem>();

                List<FileManagerRule> explicitRules;

                if (cusid == null || cusid.Length <= 0)
                {
                    LogDebug("GetShareItemsByCusid() -> cusid is null or empty.");
                    explicitRules = new List<FileManagerRule>();
                }
                else if (!_explicitFMRulesDict.TryGetValue(cusid, out explicitRules))
                {
                    explicitRules = new List<FileManagerRule>();
                }

                var rules = explicitRules.Union(_staticFMRules);

                foreach (var rule in rules)
                {

                    if ((rule.Rights & (int)FileManagerRights.Write) == (int)FileManagerRights.Write
                       && (rule.Rights & (int)FileManagerRights.Read) == (int)FileManagerRights.Read)
                    {

                        if (rule.IsDirectory)
                        {
                            if (Directory.Exists(rule.Path))
                            {
                                var absolutePath = rule.Path;
                                DirectoryInfo info = new DirectoryInfo(absolutePath);
                                pathItems.Add(new PathItem()
                                {
                                    Name = info.Name.Trim(new char[] { '\\', '/' }),
                                    AbsolutePath = absolutePath,
                                    IsDirectory = true,
                                    Size = 0,
                                    ModifiedTime = info.LastWriteTime
                                });
                            }
                            else
                            {
                                LogDebug("GetShareItemsByCusid() -> Directory not exist [" + rule.Path + "]");
                            }
                        }
                        else
                        {
                            if (File.Exists(rule.Path))
                            {
                                var absolutePath = rule.Path;
                                FileInfo info = new FileInfo(absolutePath);
                                pathItems.Add(new PathItem()
                                {
                                    Name = info.Name,
                                    AbsolutePath = absolutePath,
                                    IsDirectory = false,
                                    Size = info.Length,
                                    ModifiedTime = info.LastWriteTime,
                                    Extension = info.Extension
                                });
                            }
                            else
                            {
                                LogDebug("GetShareItemsByCusid() -> File not exist [" + rule.Path + "]");
                            }
                        }

                    }

                }

                pathItems = pathItems.OrderBy(x => x.Name).ToList();

                if (pathItems.Count() >= offset)
                {

                    PathItem[] responsePathItems = null;
                    if (limit == 0)
                    {
                        responsePathItems = pathItems.Skip(offset).ToArray();
                    }
                    else
                    {
                        responsePathItems = pathItems.Skip(offset).Take(limit).ToArray();
                    }

                    ret.TotalCount = pathItems.Count();
                    ret.PathItems = responsePathItems;
                    ret.ItemsCount = responsePathItems.Length;

                }

            }
            catch (Exception ex)
            {
                LogCritical("GetShareItemsByCusid() -> Error occurs.", ex);
            }

            return ret;

        }

        public bool CheckFMRightsByCusid(string path, FileManagerRights checkRights, string cusid)
        {

            if (Directory.Exists(path))
            {
                path = new DirectoryInfo(path).FullName;
                path = path.TrimEnd(new char[] { '\\', '/', ' ' }) + Path.DirectorySeparatorChar;
            }

            string comparePath = path.ToLower();
            int checkRightsValue = (int)checkRights;

            List<FileManagerRule> allRules = null;

            List<FileManagerRule> requestedRules = new List<FileManagerRule>();
            bool isCusidExist = false;

            if (cusid != null && cusid.Length > 0)
            {
                isCusidExist = _explicitFMRulesDict.TryGetValue(cusid, out requestedRules);

                LogDebug(string.Format("CheckFMRightsByCusid() -> Try to get rules of cusid [{0}] for checking path [{1}] with right [{2}]", cusid, path, checkRights));
            }
            else
            {
                LogDebug("CheckFMRightsByCusid() -> cusid is null or empty.");
            }

            if(!isCusidExist)
            {
                requestedRules = new List<FileManagerRule>();
            }

            lock (_explicitFMRulesDictLock)
            {
                allRules = requestedRules.Union(_staticFMRules).OrderBy(x => x.Path).ToList();
            }

            var right = allRules.FirstOrDefault(x => comparePath == x.Path.ToLower());
            if (right != null)
            {
                if ((checkRightsValue & right.Rights) == checkRightsValue)
                {
                    LogDebug("CheckFMRightsByCusid() -> return true");
                    return true;
                }
                else
                {
                    LogDebug("CheckFMRightsByCusid() -> return false");
                    return false;
                }
            }

            right = allRules.LastOrDefault(x => comparePath.StartsWith(x.Path.ToLower()) && x.ApplyToSubdirectory);
            if (right != null)
            {

                int implicitRight = int.MaxValue;
                var implicitRule = _implicitFMRules.FirstOrDefault(x => comparePath == x.Path.ToLower());
                if (implicitRule != null)
                {
                    implicitRight = implicitRule.Rights;
                }
                else
                {
                    implicitRule = _implicitFMRules.LastOrDefault(x => comparePath.StartsWith(x.Path.ToLower()) && x.ApplyToSubdirectory);
                    if (implicitRule != null)
                    {
                        implicitRight = implicitRule.Rights;
                    }
                }

                if ((checkRightsValue & right.Rights & implicitRight) == checkRightsValue)
                {
                    LogDebug("CheckFMRightsByCusid() -> return true");
                    return true;
                }
                else
                {
                    LogDebug("CheckFMRightsByCusid() -> return false");
                    return false;
                }
            }

            LogDebug("CheckFMRightsByCusid() -> return false");
            return false;

        }

        public FileManagerRule GetFMRuleByCusid(string path, string cusid)
        {

            try
            {

                if (path == null || path.Length <= 0)
                {
                    return null;
                }

                string comparePath = path.ToLower();

                if (cusid == null || cusid.Length <= 0)
                {
                    LogDebug("GetFMRuleByCusid() -> cusid is null or empty.");
                    return null;
                }

                List<FileManagerRule> explicitRules;
                if (!_explicitFMRulesDict.TryGetValue(cusid, out explicitRules))
                {
                    LogDebug("GetFMRuleByCusid() -> _explicitRules of [" + cusid + "] not found.");
                    return null;
                }

                lock (_explicitFMRulesDictLock)
                {
                    var explicitRule = explicitRules.FirstOrDefault(x => comparePath == x.Path.ToLower());
                    if (explicitRule == null)
                    {
                        return null;
                    }

                    return new FileManagerRule()
                    {
                        ApplyToSubdirectory = explicitRule.ApplyToSubdirectory,
                        Path = explicitRule.Path,
                        Rights = explicitRule.Rights,
                        IsDirectory = explicitRule.IsDirectory
                    };
                }

            }
            catch (Exception ex)
            {
                LogCritical("GetFMRuleByCusid() -> Error occurs.", ex);
                return null;
            }

        }

    }

}
