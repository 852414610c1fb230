/*
 * Defines the install, uninstall, update and reinstall plan for one desktop product, plus a
 * bundled third-party tool that the plan installs silently, licenses and later removes. The
 * constructor reads the current user's registry once and stores a string flag,
 * "IsNeedProxifierLicense", with AddCustomParam. ProxifierInstallSilent and UninstallProxifier
 * read that flag back with GetCustomParam to decide whether the tool needs installing or removing.
 * Each action list is an ordered sequence of InstallerAction objects whose StartPercent values
 * rise with their position. UpdateActions and ReinstallActions reuse the install and uninstall
 * lists and squeeze their percentages into the two halves of the scale. The static helpers locate
 * the tool's executable through its registry file-type icon entry and read its version from that
 * file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using InstInterface;
using InstInterface.InstallerActions;
using InstInterface.Requirements;
using Microsoft.Win32;

namespace Instructions
{
    /// <summary>
    /// Supplies the product metadata, prerequisites, action lists, shortcuts and post-install steps
    /// that the base class asks for through its overrides.
    /// </summary>
    public class Instructions : ProductInstallInstructionBase
    {
        /// <summary>
        /// Each read builds a new description object and decodes the icon again, so callers such as
        /// GetShortcuts get a fresh instance on every access.
        /// </summary>
        public override ProductDescription ProductDescription {
            get {
                var description = new ProductDescription {
                    Manufacturer = "CyneRex",
                    Name = "ZenvalorDroid Enterprise",
                    TypeID = "5cd7a248-4df9-4fa2-84a7-b0fa123986ed",
                    BuildId = "313118.10.05.2026",
                    BuildDate = new DateTime(2026, 10, 5),
                    Version = "2.6.2.0",
                    Locale = "EN",
                    ProductType = ProductTypeEnum.Software,
                    UninstallIconName = @"\Progs\ZenvalorDroid.exe",
                    HelpLink = "https://vendor.example/EN/products/mobile/".ToLowerInvariant(),
                    URLInfoAbout = "https://vendor.example/EN/products/mobile/".ToLowerInvariant(),
                    URLUpdateInfo = "https://vendor.example/EN/products/mobile/".ToLowerInvariant(),
                    ProductSize = 1506
                };

                // If the embedded icon string cannot be turned into an image, the error is
                // swallowed and the description is returned with no icon.
                try {
                    description.Icon = Base64ToImage("iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAYAAAAf8/9hAAAABGdBTUEAALGPC/xhBQAAAAlwSFlzAAAOxAAADsQBlSsOGwAAAcpJREFUOE+lk1kvA1EYhvuDtJ2tqoZrv8KSqC1BlKqKWlptqWXqB0hwgagllgapXel06h9w4daFG4kIGnmdOR1Ge+pCPMmXzPkm85yZ93xjwT/5VRDTJEQzEkIXEgLHktFlKSuYJA/rpQtGTiX4D0V490TjbjFlBRFVxETW3NWzI6BrUzBWxTCCl/wTgmkRz2+PRgd4eLpH6wqP/Me70TFhBIEzgVYpTYscrVJYwUkNfClWUD/PwbNSZ6xMGEHvpYyePQkta7VoT8jo3HSRAJ0IpCSMl3mzb4FPrYE3LaOPCDo2HGhLVGLy2I3ZMzd8SSdGyVFGLgTErnkoWVNEBYGMC4NqNXzXMm26V51oXq6i1zqedRE9icKpTGd4zGZ5zKiFPKggqDkxnHXRxheNS9VoWJThJcfXt1E8A4rGIZ4zBFEyMGFSpdQvyBja4TCwzaN/i/12XTB3w8EypQmY0nijbRI6sGEkaaeS7lV2A4U8E8/xsOQ/XkkodsRVG5R0BWbOK0h4VoQPbQju29Gx5EDXsgOehAj/roTgEZnStEAy0AfrtZDB/p0fcxkrlKuCIHZipbv8RM9hkPwPYykR0UsBydsh2mfm4G8An7hcXFY5vaJhAAAAAElFTkSuQmCC");
                } catch {}
                
                return description;
            }
        }

        /// <summary>
        /// Returns a new list of prerequisites on every call. The 64-bit redistributables carry
        /// OnlyForx64, and the 32-bit ones carry no such flag, so they are listed for every
        /// machine. The framework entry lists its reboot codes inside its success codes too, so a
        /// run that asks for a reboot still counts as successful.
        /// </summary>
        public override List<InstInterface.Requirements.ProductRequirement> GetRequirements() {
            return new List<InstInterface.Requirements.ProductRequirement> {
                new WindowsXPRequirement {MinVersion = "1.0.0.0"},
                new AmountOfFreeMemoryRequirement {NeedFreeMemory = 0},
                new WMIRequirement(),
                new BitGuardWarningRequirement(),
                new DotNetFrameworkRequirement {
                    VersionDotNet = "v4.8.0",
                    ResourceName = "dotnet",
                    Parameters = "/norestart",
                    SuccessCodes = new List<int> { 0, 1641, 3010 },
                    RebootCodes = new List<int> { 1641, 3010 }
                },
                new RedistributableRequirement {
                    ResourceName = "vcredist2013x86",
                    Version = "2013 x86",
                    Link = "https://www.microsoft.com/en-US/download/details.aspx?id=40784",
                    Parameters = "/q /norestart",
                    SuccessCodes = new List<int> { 0, 3010, 5100 }
                },
                new RedistributableRequirement {
                    ResourceName = "vcredist2013x64",
                    Version = "2013 x64",
                    OnlyForx64 = true,
                    Link = "https://www.microsoft.com/en-US/download/details.aspx?id=40784",
                    Parameters = "/q /norestart",
                    SuccessCodes = new List<int> { 0, 3010, 5100 }
                },
                new RedistributableRequirement {
                    ResourceName = "vcredist2015x86",
                    Version = "2015 x86",
                    Link = "https://www.microsoft.com/en-US/download/details.aspx?id=48145",
                    Parameters = "/q /norestart",
                    SuccessCodes = new List<int> { 0, 1638, 3010, 5100 }
                },
                new RedistributableRequirement {
                    ResourceName = "vcredist2015x64",
                    Version = "2015 x64",
                    OnlyForx64 = true,
                    Link = "https://www.microsoft.com/en-US/download/details.aspx?id=48145",
                    Parameters = "/q /norestart",
                    SuccessCodes = new List<int> { 0, 1638, 3010, 5100 }
                }
            };
        }
        
        /// <summary>
        /// Профиль пользователя. Данные в нем никогда не удаляются.
        /// </summary>
        public override string ProductAppDataPath {
            // Relative path, with no leading separator. The install actions append it to the
            // roaming ApplicationData folder with an explicit backslash between the two.
            get { return @"CyneRex\ZenvalorDroid\1"; }
        }

        /// <summary>
        /// Works out once, at construction, whether the tool already holds a usable license key for
        /// the current user. It publishes the answer as a custom parameter so that the install and
        /// uninstall delegates can read it later.
        /// </summary>
        public Instructions() {
            // Kept as a string because custom parameters are stored and compared as strings. The
            // default "true" means no usable key was found, and it stays that way on any failure.
            string isNeedProxifierLicense = "true";

            try {
                // OpenSubKey returns null when the key is absent, so a machine without the tool
                // skips straight to logging "true".
                using (var reg_Main = Registry.CurrentUser.OpenSubKey(@"Software\Initex\Proxifier\")) {
                    if (reg_Main != null) {
                        var subKeyNames = reg_Main.GetSubKeyNames();
                        if (Array.Exists(subKeyNames, sk => sk == "License")) {
                            var key = reg_Main.OpenSubKey("License");
                            if (key != null) {
                                if (Array.Exists(key.GetValueNames(), sk => sk == "Key")) {
                                    // Any failure here, including a missing value, lands in the
                                    // catch below. The flag then stays "true" and only the problem
                                    // message is logged.
                                    var value = key.GetValue("Key").ToString();
                                    var v = value != null ? value.ToString() : null;
                                
                                    // Only a non-blank value that differs from the literal
                                    // "FAIL:No data" counts as a real key. Empty, whitespace or
                                    // that marker all leave the flag at "true".
                                    if (!string.IsNullOrWhiteSpace(v) && v != "FAIL:No data") {
                                        isNeedProxifierLicense = "false";
                                    }
                                }
                            }
                        }	
                    }
                }
                
                Logger.Write("IsNeedProxifierLicense: " + isNeedProxifierLicense);
            }
            catch (Exception) { 
                Logger.Write("Set IsNeedProxifierLicense problem");
            }
            
            // Runs after the try/catch, so the parameter is always registered, either with "false"
            // or with the default "true".
            AddCustomParam("IsNeedProxifierLicense", isNeedProxifierLicense);
        }
        
        /// <summary>
        /// Акции установщика
        /// </summary>
        protected override List<InstallerAction> InstallActions() {
            // Builds the fresh-install sequence. The order in which actions are added below is the
            // execution order, and each StartPercent marks where that step begins on the progress
            // scale.
            var result = new List<InstallerAction>();
            
            var registerAction = new RegisterProductAction {
                StartPercent = 0
            };

            // Wraps ProxifierInstallSilent as a delegate. It runs right after registration and
            // before the product files are extracted, and a false result from it is the delegate's
            // way of reporting failure.
            var proxifierInstallAction = new CustomAction { 
                CustomName = "Proxifier Install Silent",
                StartPercent = 10,    
                DoFunc = ProxifierInstallSilent	
            };

            // Constructed here and passed to killRoslynAction. Neither object is put into the
            // install list further down.
            var fileList = new GetFileListAction {
                StartPercent = 0,
                RegistryPath = UpdatedProduct != null ? UpdatedProduct.RegistryPath : string.Empty   
            };
            
            var killRoslynAction = new CustomAction {
                StartPercent = 0, 
                CustomName = "Kill Roslyn Processes", 
                DoFunc = Function_KillRoslynProcesses(fileList)
            };
            
            var extractFilesAction = new ExtractFilesAction {
                StartPercent = 30,
                NeedRegister = true, 
                FromStream = true, 
                ArchivePath = "ZenvalorDroid Enterprise-EN-v2.6.2.0.pack".Replace(" ", ""),
                TargetDir = InstallProductPath
            };
            
            // Stay null unless the branches below create them. The later Add calls depend on the
            // same conditions that create them.
            CopyFolderAction copyDataAction = null,
                             copySettingsConfigAction = null,
                             copySnippetsAction = null,
                             copyConfigsAction = null,
                             copyExternalAssembliesAction = null;
            
            // Пережитки прошлого (PackagerVersion < 2015.11.0.*).
            if(UpdatedProduct != null && UpdatedProduct.OldInstallStyle) {
                // Old-style updates always import the previous user data, whatever
                // ImportOldSettings was set to before.
                ImportOldSettings = true;
            }
            
            // Перенос пользовательских данных из старой инсталяции.
            if(ImportOldSettings) {
                // This branch reads UpdatedProduct.InstallDir, so it assumes an updated product
                // exists whenever ImportOldSettings is true.
                copyDataAction = new CopyFolderAction {
                    StartPercent = 71,
                    FolderPath = UpdatedProduct.InstallDir + @"\Progs\Data",
                    CopyFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + ProductAppDataPath + @"\Data"
                };

                // Only the whitelisted settings files are carried over from the old Progs\Settings
                // folder into the per-user Settings folder.
                copySettingsConfigAction = new CopyFolderAction {
                    StartPercent = 73,
                    WhiteList = new List<string> {
                        @"globalsettings.settings", 
                        @"Configuration.xml",
                        @"ProxyParsingStructs.xml",
                        @"ProjectMaker_FirstRunMessageShowed",
                        @"ZenvalorPoster_FirstRunMessageShowed",
                    },
                    FolderPath = UpdatedProduct.InstallDir + @"\Progs\Settings",
                    CopyFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + ProductAppDataPath + @"\Settings"
                };

                copySnippetsAction = new CopyFolderAction {
                    StartPercent = 75,
                    FolderPath = UpdatedProduct.InstallDir + @"\Progs\Snippets",
                    CopyFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + ProductAppDataPath + @"\Snippets"
                };
                
                // Copies only the listed module configuration files out of the old Progs folder.
                // Their target is a shared Configs folder under the vendor's ApplicationData
                // directory, not ProductAppDataPath.
                copyConfigsAction = new CopyFolderAction {
                    StartPercent = 77,
                    WhiteList = new List<string> {
                        @"JsdatiCaptcha.dll.config",
	                    @"MicrosoftTranslate.dll.config", 
	                    @"RipCaptcha.dll.config", 
	                    @"RuCaptcha.dll.config", 
	                    @"RuoKuaiCaptcha.dll.config",
	                    @"SmsActivate.dll.config", 
	                    @"SmsReg.dll.config", 
	                    @"SmsVk.dll.config", 
	                    @"UuwiseCaptcha.dll.config",
	                    @"YandexTranslate.dll.config", 
	                    @"CyneRex.Spintax.ArticleForge.dll.config", 
	                    @"CyneRex.Spintax.WordAi.dll.config",
                        @"Anti-Captcha.dll.config",
                        @"BaiduTranslate.dll.config",
                        @"BypassCaptcha.dll.config",
                        @"CapMonster2.dll.config",
                        @"CaptchaBot.dll.config",
                        @"DeathByCaptcha.dll.config",
                        @"DeCaptcher.dll.config",
                        @"GoogleTranslate.dll.config",
                        @"GoogleTranslateGet.dll.config",
                        @"GoogleTranslateViaWebInterface.dll.config",
                        @"ImageDecodersCaptchaModule.dll.config",
                        @"ImageTyperzCaptchaModule.config",
                        @"ImageTyperzCaptchaModule.dll.config"
                    },
                    FolderPath = UpdatedProduct.InstallDir + @"\Progs",
                    CopyFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\CyneRex\Configs"
                };
            }
            
            // Перенос папки с модулями из другого типа продукта.
            if (UpdatedProduct != null) {
                // An update takes the modules folder from the product being replaced. A fresh
                // install falls back to OldExternalAssembliesPath when one is set. With neither,
                // no copy action exists and nothing is queued.
                copyExternalAssembliesAction = new CopyFolderAction {
                    StartPercent = 79,
                    FolderPath = UpdatedProduct.InstallDir + @"\Progs\ExternalAssemblies",
                    CopyFolderPath = InstallProductPath + @"Progs\ExternalAssemblies"
                };
            }
            else if (!string.IsNullOrEmpty(OldExternalAssembliesPath)) {
                copyExternalAssembliesAction = new CopyFolderAction {
                    StartPercent = 79,
                    FolderPath = OldExternalAssembliesPath,
                    CopyFolderPath = InstallProductPath + @"Progs\ExternalAssemblies"
                };
            }
            
            // Запись файлов настроек в пользовательский каталог
            var extractSettingsAction = new ExtractFilesAction {
                StartPercent = 80,
                NeedRegister = false, 
                ArchiveResource = "settings", 
                Overwrite = false,
                TargetDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + ProductAppDataPath
            };

            // Запись файла настроект в штатное расположение                                    
            var saveSettingsAction = new SaveFileFromResourceAction {                                                                
                StartPercent = 89,                                                                                                 
                ResourceName = "settings",                                                              
                FilePath =  InstallProductPath + @"\Progs\Settings\settings.bck",                    
                NeedRegister = true                                                                                                
            };                                                                                                                     
         
            // Must come after the file actions so that the uninstaller built from the "uninstall"
            // resource is part of the finished installation.
            var createUninstallerAction = new CreateUninstallerAction {
                StartPercent = 90,
                UninstallDllName = "Instructions.dll",
                UninstallResourceName = "uninstall"
            };
            
            // The last step, at 95 percent, writes the Licenses collection into the Progs
            // subfolder of the extracted files.
            var action = new SetLicensesAction {
                StartPercent = 95,
                Licenses = Licenses,
                LocalExtractDirectory = "Progs"
            };
            
            // Registration goes first, at 0 percent, ahead of the tool install and the file
            // extraction.
            result.Add(registerAction);
            result.Add(proxifierInstallAction);
            result.Add(extractFilesAction);
            
            // The four user-data copies are queued only for old-style updates. That is the case in
            // which ImportOldSettings was forced on above, so all four objects exist here.
            if (UpdatedProduct != null && UpdatedProduct.OldInstallStyle) {
                result.Add(copyDataAction);
                result.Add(copySettingsConfigAction);
                result.Add(copySnippetsAction);
                result.Add(copyConfigsAction);
            }
            
            // The null check covers a fresh install with no OldExternalAssembliesPath.
            if(copyExternalAssembliesAction != null) {
                result.Add(copyExternalAssembliesAction);
            }
                  
            result.Add(extractSettingsAction);
            result.Add(saveSettingsAction);
            result.Add(createUninstallerAction);
            result.Add(action);

            // Typical fresh-install order: register 0, tool 10, extract 30, settings 80, backup
            // 89, uninstaller 90, licenses 95.
            return result;
        }

        /// <summary>
        /// Builds the removal sequence: stop processes, list files, stop compiler servers, delete
        /// files, remove the tool, then unregister.
        /// </summary>
        protected override List<InstallerAction> UninstallActions() {
            var result = new List<InstallerAction>();
            
            // Runs first so that processes working in the install folder are stopped before any
            // file is removed.
            var prepareForUninstall = new KillProcessesAction {
                StartPercent = 0,  
                WorkingDirectory = InstallProductPath
            };

            // Reads the file list from UpdatedProduct's registry path when one is set, otherwise
            // from an empty path. killRoslynAction and removeFilesAction both depend on what this
            // action collects.
            var fileList = new GetFileListAction {
                StartPercent = 0,
                RegistryPath = UpdatedProduct != null ? UpdatedProduct.RegistryPath : string.Empty
            };
            
            // Its delegate reads fileList.InstallDir only when it runs, so it must come after
            // fileList in the sequence, which the Add order below guarantees.
            var killRoslynAction = new CustomAction {
                StartPercent = 0,  
                CustomName = "Kill Roslyn Processes", 
                DoFunc = Function_KillRoslynProcesses(fileList)
            };
            
            // Uses the PathList of the fileList action created above, which has already run by the
            // time this action executes.
            var removeFilesAction = new RemoveFilesAction {
                StartPercent = 10,
                PathList = fileList.PathList
            };

			// Runs at 80 percent, after the product files are gone and before the product is
			// unregistered at 90.
			var uninstallProxifierAction = new CustomAction {
				CustomName = "Uninstall proxifier",
                StartPercent = 80,    
                DoFunc = UninstallProxifier
            };
			
            var unregisterAction = new UnregisterProductAction {
                StartPercent = 90,  
                Updated = UpdatedProduct
            };
            
			result.Add(prepareForUninstall);
            result.Add(fileList);
            result.Add(killRoslynAction);
            result.Add(removeFilesAction);
            result.Add(uninstallProxifierAction);
            result.Add(unregisterAction);
			
            return result;
        }

        /// <summary>
        /// Update runs the full install sequence first, then the uninstall sequence built against
        /// UpdatedProduct. Install percentages are halved and uninstall percentages are mapped to
        /// 50 plus half. With integer division, extract 30 becomes 15, settings 89 becomes 44, file
        /// removal 10 becomes 55 and unregister 90 becomes 95.
        /// </summary>
        protected override List<InstallerAction> UpdateActions() {  
            var result = new List<InstallerAction>();
            
            // Both lists are new objects on each call, so rescaling StartPercent here does not
            // affect other callers of InstallActions or UninstallActions.
            var installerActionList = InstallActions();
            var uninstallerActionList = UninstallActions();
            
            foreach(var action in installerActionList) {
                action.StartPercent = action.StartPercent/2;    
            }
            
            foreach(var action in uninstallerActionList) {
                action.StartPercent = 50 + action.StartPercent/2;  
            }
            
            result.AddRange(installerActionList);
            result.AddRange(uninstallerActionList);
            
            return result;
        }

        /// <summary>
        /// Reinstall reverses that order: the old copy is removed in the first half and then
        /// installed in the second. Removal 10 becomes 5, unregister 90 becomes 45, extract 30
        /// becomes 65 and licenses 95 becomes 97.
        /// </summary>
        protected override List<InstallerAction> ReinstallActions() {      
            List<InstallerAction> result = new List<InstallerAction>();
            
            var installActionList = InstallActions();
            var uninstallActionList = UninstallActions();
            
            foreach(var action in installActionList) {
                action.StartPercent = 50 + action.StartPercent/2;   
            }
            
            foreach(var action in uninstallActionList) {
                action.StartPercent = action.StartPercent/2;    
            }
            
            result.AddRange(uninstallActionList);
            result.AddRange(installActionList);
            
            return result;
        }
        
        /// <summary>
        /// Produces five shortcuts: a user and a global one for the main program, the same pair for
        /// ProjectMakerZD.exe, and one global Diagnostic shortcut. Each path is relative to
        /// InstallProductPath.
        /// </summary>
        protected override List<ProductShortcut> GetShortcuts() {
            var result = new List<ProductShortcut>();
            var productExePath = InstallProductPath;
            
            // Each read of ProductDescription below builds and decodes a new description just to
            // get Locale and Version.
            ProductShortcut enterpriseLiteShortcut = new ProductShortcut {
                Destination         = ShortcutDestinationEnum.User,
                Name                = "ZenvalorDroid Lite " + ProductDescription.Locale + " " + ProductDescription.Version,                               
                IconLocation        = Path.Combine(productExePath, @"Progs\ZenvalorDroid.exe"),
                TargetPath          = Path.Combine(productExePath, @"Progs\ZenvalorDroid.exe")
            };    
               
            ProductShortcut sharedEnterpriseLiteShortcut = new ProductShortcut {
                Destination         = ShortcutDestinationEnum.Global,              
                Name                = "ZenvalorDroid Lite " + ProductDescription.Locale + " " + ProductDescription.Version,                  
                IconLocation        = Path.Combine(productExePath, @"Progs\ZenvalorDroid.exe"),
                TargetPath          = Path.Combine(productExePath, @"Progs\ZenvalorDroid.exe")
            }; 
            
            enterpriseLiteShortcut.Name       = "ZenvalorDroid Enterprise " + ProductDescription.Locale + " " + ProductDescription.Version;                                    
            sharedEnterpriseLiteShortcut.Name = "ZenvalorDroid Enterprise " + ProductDescription.Locale + " " + ProductDescription.Version;                      
            result.Add(enterpriseLiteShortcut);
            result.Add(sharedEnterpriseLiteShortcut);
            
            // ProjectMaker Lite для ZenvalorPoster

            ProductShortcut projectMakerUserLiteShortcut = new ProductShortcut {
                Destination         = ShortcutDestinationEnum.User,
                Name                = "ProjectMaker for ZenvalorDroid " + ProductDescription.Locale + " " + ProductDescription.Version,                                
                IconLocation        = Path.Combine(productExePath, @"Progs\ProjectMakerZD.exe"),
                TargetPath          = Path.Combine(productExePath, @"Progs\ProjectMakerZD.exe")
            };    
               
            ProductShortcut projectMakerGlobalLiteShortcut = new ProductShortcut {
                Destination         = ShortcutDestinationEnum.Global,              
                Name                = "ProjectMaker for ZenvalorDroid " + ProductDescription.Locale + " " + ProductDescription.Version,                  
                IconLocation        = Path.Combine(productExePath, @"Progs\ProjectMakerZD.exe"),
                TargetPath          = Path.Combine(productExePath, @"Progs\ProjectMakerZD.exe")
            }; 
            
            projectMakerUserLiteShortcut.Name  = "ProjectMaker for ZenvalorDroid Enterprise " + ProductDescription.Locale + " " + ProductDescription.Version;                                 
            projectMakerGlobalLiteShortcut.Name= "ProjectMaker for ZenvalorDroid Enterprise " + ProductDescription.Locale + " " + ProductDescription.Version;                                 
            result.Add(projectMakerUserLiteShortcut);
            result.Add(projectMakerGlobalLiteShortcut);
            
            // Diagnostic 
            ProductShortcut diagnosticGlobalShortcut = new ProductShortcut {
                Destination         = ShortcutDestinationEnum.Global,              
                Name                = "Diagnostic",                  
                IconLocation        = Path.Combine(productExePath, @"Progs\Diagnostic.exe"),
                TargetPath          = Path.Combine(productExePath, @"Progs\Diagnostic.exe")
            }; 
            
            result.Add(diagnosticGlobalShortcut);
            
            return result;
            
        }

        /// <summary>
        /// Calls DisableErrorReporting with an empty list, and any exception from it is swallowed
        /// so it cannot fail the installation.
        /// </summary>
        public override void PostActions() {
            try {
                ErrorReporting.DisableErrorReporting(new List<string>());
            }
            catch { }
        }
        
        /// <summary>
        /// Offers to launch ProjectMakerZD.exe, not the main executable, when setup finishes, with
        /// the option pre-selected.
        /// </summary>
        public override RunAfterProcessDesc GetRunAfterProcess() {
            return new RunAfterProcessDesc {   
                Name = "Run the program after installation",
                Path = InstallProductPath + @"\Progs\ProjectMakerZD.exe",                 
                Checked = true               
            };
        }
        
        /// <summary>
        /// Installs the bundled tool from the "proxifier" resource unless a recent enough, licensed
        /// copy is already present, then optionally writes a license key. Returns true on success
        /// and false on the restart exit code or any caught error; the error message is logged
        /// before returning.
        /// </summary>
        private bool ProxifierInstallSilent() {
            try {
                Logger.Write("Check is Proxifier installed");	
                
                System.Version currentVer = GetProxifierVersion();
                // Skips reinstalling only when all three hold: the version is readable, it is at
                // least 4.12, and the constructor found a usable key. Version compares the minor
                // part as a number, so 4.5 counts as below 4.12 and the setup is run again.
                if(currentVer != null && currentVer >= new System.Version(4, 12) && GetCustomParam("IsNeedProxifierLicense") == "false") {
                    Logger.Write("Proxifier v4.12 or highter is installed");
                }
                else {
                    // The setup is written into the user's temp folder and deleted again after a
                    // successful run.
                    string proxifierSetup = string.Format("{0}\\ProxifierSetup.exe", Path.GetTempPath());

                    SaveFileFromResourceAction saveFileProxifierAction = new SaveFileFromResourceAction();
                    saveFileProxifierAction.ResourceName = "proxifier";
                    saveFileProxifierAction.FilePath = proxifierSetup;
                    saveFileProxifierAction.NeedRegister = false;
                    saveFileProxifierAction.Do();
                    
                    Logger.Write("Install Proxifier start");
					
                    // Output redirection requires UseShellExecute = false. The OEM Cyrillic code
                    // page is used to decode console output.
                    ProcessStartInfo procStartInfo = new ProcessStartInfo {
                        FileName = proxifierSetup,
                        Arguments = "/verysilent /norestart ",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        StandardOutputEncoding = System.Text.Encoding.GetEncoding("cp866"),
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    using var procProxifierSetup = new Process { StartInfo = procStartInfo };
					
                    procProxifierSetup.Start();
                    string output = "";
                    // Reads standard output to the end before any waiting. Draining the pipe keeps
                    // a chatty setup from blocking on a full output buffer, and the reader is
                    // disposed afterwards.
                    using (StreamReader reader = procProxifierSetup.StandardOutput) {
                        while(reader.EndOfStream == false) { // чтение потока вывода
                            var line = reader.ReadLine();
                            if(line == null)
                                break;
                            output = output + "\r\n" + line;
                        }
                    }

                    // Ждем в течение 120 секунд
                    int timeout = 120;
                    // Polls HasExited once a second, for at most 120 checks, so the extra wait
                    // after output closes is bounded at about two minutes.
                    for (int i = 0; i < timeout && !procProxifierSetup.HasExited; i++) {
                        System.Threading.Thread.Sleep(1000);
                    }
					// A setup still running after the polling loop is treated as a failure. The
					// exception is caught below, logged, and turns into a false return.
					if(!procProxifierSetup.HasExited) {
						throw new Exception(string.Format("Install Proxifier timeout error ({0} sec)", timeout));
					}
					// Any nonzero exit code fails the step. Code 8 is reported to the user through
					// InstallProcessError instead of being thrown.
					if(procProxifierSetup.ExitCode != 0) {
                        
                        if(procProxifierSetup.ExitCode == 8) { // ERROR_RESTART_APPLICATION 
                            // The locale literal is lower-cased and compared with "ru", so with
                            // "EN" the English caption and message are chosen.
                            string caption = "EN".ToLowerInvariant() == "ru" ? "Не удалось завершить установку" : "Unable to complete the installation";
                            string message =  "EN".ToLowerInvariant() == "ru" 
                                ? "Требуется перезагрузка.\r\nПерезагрузите компьютер и запустите установку заново." 
                                : "Reboot is requires.\r\nRestart your computer and run the installation again.";
                            
                            InstructionProcessor.InstallProcessError(caption, message);
                            
                            // Returning false here bypasses the catch block, so this case is shown
                            // to the user but not logged as a ProxifierInstallSilent error.
                            return false;
                        }
                        
						throw new Exception("Proxifier install error. ExitCode: " + procProxifierSetup.ExitCode);
					}
                    // A temp file that cannot be deleted does not fail the installation.
                    try {
                        if (System.IO.File.Exists(proxifierSetup)) {
                            System.IO.File.Delete(proxifierSetup);
                        }
                    }
                    catch {}   
                    
                    Logger.Write("Install Proxifier finish");
                }    

                Logger.Write("Check Proxifier license");
                // The key comes from a custom parameter that is set outside this code. A null or
                // empty value means no license is written by this installer.
                string proxifierLic = GetCustomParam("ProxifierKey");
                if(String.IsNullOrEmpty(proxifierLic)) {
                    // Если нет ключа, значит ничего не надо делать
                    var regPoster = Registry.CurrentUser.OpenSubKey(@"Software\CyneRex\ZenvalorDroid\", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    try {
                        if (regPoster != null) {
                            regPoster.SetValue(@"NoProxifierUninstall", 1);
                        }
                    }
                    finally {
                        if (regPoster != null) {
                            regPoster.Dispose();
                        }
                    }
                    Logger.Write("Proxifier license is already exists");
                    return true;
                }
                
                Logger.Write("Registrate Proxifier start");
                if(String.IsNullOrEmpty(proxifierLic)) {
                    throw new Exception("Proxifier key is null");
                }

                // CreateSubKey opens or creates the license key, so the key and owner values are
                // written even if the tool has never stored a license before.
                var regProxifierLic = Registry.CurrentUser.CreateSubKey(@"Software\Initex\Proxifier\License\", RegistryKeyPermissionCheck.ReadWriteSubTree);
                try {
                    if (regProxifierLic != null) {
                        regProxifierLic.SetValue(@"Key", proxifierLic);
                        regProxifierLic.SetValue(@"Owner", "CyneRex");
                    }
                }
                finally {
                    if (regProxifierLic != null) {
                        regProxifierLic.Dispose();
                    }
                }
				
				Logger.Write("Registrate Proxifier finish");
				
            }
            catch (Exception ex) {
                Logger.Write("ProxifierInstallSilent error: " + ex.Message, Logger.MessageStatus.ERROR);
                return false;
            }

            return true;
        }
                
        /// <summary>
        /// Delegate for the uninstall sequence. It removes the tool only when this installer is
        /// responsible for it. Every path, including a caught exception, returns true, so the
        /// uninstall sequence is never stopped here.
        /// </summary>
        private bool UninstallProxifier() {
            try {
                Logger.Write(@"Check Proxifier uninstall");
                
                System.Version currentVer = GetProxifierVersion();
                // Same test as at install time: a licensed copy at version 4.12 or newer is left
                // untouched.
                if(currentVer != null && currentVer >= new System.Version(4, 12) && GetCustomParam("IsNeedProxifierLicense") == "false") {
                    Logger.Write(@"Proxifier ver " + currentVer.ToString() + @" installed and license exists, skip uninstall");
                    return true;
                }
                
                var regPoster = Registry.CurrentUser.OpenSubKey(@"Software\CyneRex\ZenvalorDroid\", RegistryKeyPermissionCheck.ReadWriteSubTree);
                try {
                    if (regPoster != null) {
                        // The value names are checked, not subkey names, for the marker that
                        // ProxifierInstallSilent writes when no key was supplied.
                        var subKeyNames = regPoster.GetValueNames();
                        if (Array.Exists(subKeyNames, sk => sk == "NoProxifierUninstall")) {
                            Logger.Write("Do not need uninstall Proxifier");
                            return true;
                        }
                    }
                }
                finally {
                    if (regPoster != null) {
                        regPoster.Dispose();
                    }
                }
                       
                Logger.Write("UninstallProxifier start");
				// The license subtree is deleted only when the flag reads "true", that is, when no
				// usable key was found at construction.
				bool isNeedProxifierLicense = (GetCustomParam("IsNeedProxifierLicense") == "true");
				
				// Calls the static overload. Its boolean result is ignored here, and the finish
				// message is logged regardless.
				UninstallProxifier(isNeedProxifierLicense);

            }
            catch (Exception ex) {
                Logger.Write("UninstallProxifier error: " + ex.Message, Logger.MessageStatus.ERROR);
            }
            
            Logger.Write("UninstallProxifier finish");
            return true;
        }
	
        /// <summary>
        /// Finds the tool's executable by reading the default value of its document type's
        /// DefaultIcon key in HKLM, in the registry view matching the process bitness. Returns null
        /// when the key or value is missing or any error occurs.
        /// </summary>
        public static string GetProxifierExePath() {
            string path = null;
            try {
                using (RegistryKey view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                using (RegistryKey key = view.OpenSubKey(@"SOFTWARE\Classes\Proxifier.Document\DefaultIcon")) {
                    if (key == null) {
                        return null;
                    }

                    object value = key.GetValue("");
                    if (value != null) {
                        path = value.ToString();
                        // Strips a trailing icon index: "C:\Tools\App.exe,0" becomes
                        // "C:\Tools\App.exe". A value with no comma, or a comma only at position
                        // 0, is returned unchanged.
                        int commaIndex = path.LastIndexOf(',');
                        if (commaIndex > 0) {
                            path = path.Substring(0, commaIndex);
                        }
                    }
                }
            }
            catch { }
 
            return path;
        }
 
        /// <summary>
        /// Returns only the major and minor file version, so build and revision never take part in
        /// the 4.12 comparisons. A null path makes GetVersionInfo throw, which yields null.
        /// </summary>
        public static Version GetProxifierVersion() {
            try {
                string path = GetProxifierExePath();
                FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(path);
                return new Version(fileVersion.FileMajorPart, fileVersion.FileMinorPart);
            }
            catch { }
            
            return null;
        }
 
        /// <summary>
        /// Deletes the current user's license subtree when asked, then runs the tool's own
        /// uninstaller, found next to the executable. Returns true only when that uninstaller exits
        /// with code 0.
        /// </summary>
        public static bool UninstallProxifier(bool removeLic = true) {
            try {
                // A failed deletion, for example when the key does not exist, is ignored and the
                // uninstall still goes ahead.
                if(removeLic)
                    Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Initex\Proxifier\License");
            }
            catch { }
 
            try {
                string proxifierPath = GetProxifierExePath();

                // GetDirectoryName returns null for a null path, so an uninstalled or unlocatable
                // tool yields false here.
                string installPath = System.IO.Path.GetDirectoryName(proxifierPath);
                if(installPath == null) {
                    return false;
                }

                string uninstallerPath = System.IO.Path.Combine(installPath, @"unins000.exe");
                if(!System.IO.File.Exists(uninstallerPath)) {
                    return false;
                }

                // Running instances are killed first, one by one, with individual failures
                // ignored, so the uninstaller does not run against open processes.
                Process[] processes = Process.GetProcessesByName(@"Proxifier");
                foreach (Process process in processes) {
                    try { process.Kill(); }
                    catch { }
                }

                Process uninstaller = Process.Start(uninstallerPath, @"/VERYSILENT /NORESTART");
                if(uninstaller == null) {
                    return false;
                }
 
                // WaitForExit has no timeout here, unlike the polling loop used at install time.
                uninstaller.WaitForExit();
                return uninstaller.ExitCode == 0;
            }
            catch {
                return false;
            }
        }
        
        /// <summary>
        /// Builds a delegate that kills compiler server processes whose executable lies under
        /// fileList.InstallDir, waiting up to 5 seconds for each to exit. The directory is read
        /// when the delegate runs, not when it is built.
        /// </summary>
        private Func<bool> Function_KillRoslynProcesses(GetFileListAction fileList) {
            return delegate {
                try {
                    string dir = System.IO.Path.GetFullPath(fileList.InstallDir);
                    Logger.Write("KillRoslynProcesses start Dir: " + dir);
                    
                    var processes = Process.GetProcessesByName("VBCSCompiler");

                    foreach(Process p in processes) {
                        try {
                            // Reading MainModule can throw for processes the installer cannot
                            // inspect. That only logs a warning and moves on to the next process.
                            var fileName = Path.GetFullPath(p.MainModule.FileName);
                            
                            // Plain prefix matching on full paths: only servers started from
                            // inside the install folder are killed.
                            if(fileName.StartsWith(dir) && p != null && p.HasExited == false) {
                                p.Kill();
                                p.WaitForExit(5*1000);
                            }
                            
                        } catch (Exception ex) {
                            Logger.Write("Error KillRoslynProcesses: " + ex.Message, Logger.MessageStatus.WARNING);
                        }
                    }
                    
                    Logger.Write("KillRoslynProcesses finish");
  
                }
                catch (Exception ex) {
                    // A failure outside the loop, such as a null InstallDir, is logged as an
                    // error, and the delegate still returns true.
                    Logger.Write("Error KillRoslynProcesses: " + ex.Message, Logger.MessageStatus.ERROR);
                }
                
                return true;
            };
        }
    }
}
