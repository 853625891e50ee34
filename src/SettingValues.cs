/*
 * Holds the program's user settings as one JSON-deserializable object, with defaults set by
 * property initializers and nested types for filters, renames, preprocessing pairs and formula
 * cells. LoadSettings reads a file, upgrades fields left by older settings formats, and falls back
 * to a default instance on a missing or empty file or on any exception. LoadSettingsFromJSON does
 * the same from a string and also marks a non-null result as loaded. Stored URL lists, proxy lists
 * and the password are kept encrypted and pass through Encryptor on get and set. GetOutputPath and
 * GetNextProxy change instance state while computing their results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

[Serializable]
public class SettingValues
{
    /// <summary>
    /// Private, so JSON deserialization leaves it false; it becomes true only in
    /// LoadSettingsFromJSON, and only for a non-null result, while LoadSettings never sets it.
    /// </summary>
    private bool wasLoaded = false;

    public bool WasLoaded { get { return wasLoaded; } }

    public static SettingValues LoadSettingsFromJSON(string settingsString)
    {
        try
        {
            // Case-insensitive matching lets keys whose casing differs from the property names,
            // such as "delimeter", still bind.
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            SettingValues settings = JsonSerializer.Deserialize<SettingValues>(settingsString, options);
            if (settings != null)
                settings.wasLoaded = true;


            return settings;
        }
        catch (Exception ec)
        {
            // Any parse failure is written to the console and swallowed, so the caller receives a
            // default instance with WasLoaded false instead of an exception.
            Console.Write("Could not load settings " + ec.Message + ec.StackTrace);
        }

        return new SettingValues();
    }

    /// <summary>
    /// True when pointers are 4 bytes, meaning a 32-bit process; MinimumMBForChunking reads it for
    /// its default value.
    /// </summary>
    public static bool Is32Bit
    {
        get
        {
            return IntPtr.Size == 4;
        }
    }
    public SettingValues.OutputTypes Output { get; set; }

    public bool FirstURLOnlyWhenURLBatchParameter { get; set; }

    public bool FirstChunkOnly { get; set; }
    public List<ColumnRenameRule> ColumnRenameRules { get; set; } = new List<ColumnRenameRule>();
    public bool OneLineAtATime { get; set; }

    public int NestedDataType { get; set; }

    public bool ValidatorOneLineAtATime { get; set; }

    public bool Optimised { get; set; }

    public List<PreprocessItem> PreprocessItems { get; set; } = new List<PreprocessItem>();


    public bool DateToISODate { get; set; }
    public string DateToCustomFormat { get; set; }

    public List<ZalnoNex.SQLTask> SQLTasks { get; set; } = new List<ZalnoNex.SQLTask>();
    public bool LowerCaseBooleans { get; set; }

    public bool CSVTitleCaseBooleanStringsToBoolean { get; set; }

    public bool IncludeEmptyValuesInJSONResult { get; set; }

    public bool ShowKeyValuesOnRowsIfKeyIsNumber { get; set; }


    public SettingValues.ConcatenatedColumnNestingTypeEnum ConcatenatedNestingType { get; set; }

    public bool ReverseRows { get; set; }

    /// <summary>
    /// Null means no extension was assigned, and the getter then derives one from Delimeter.
    /// </summary>
    string extension = null;
    /// <summary>
    /// With Delimeter "\t" the derived value is ".tsv"; with the default "," or any other delimiter
    /// it is ".csv". Assigning null restores the derived value.
    /// </summary>
    public string Extension
    {
        get
        {
            if (extension == null)
            {
                if (Delimeter == "\t")
                    return ".tsv";
                else
                    return ".csv";
            }

            return extension;

        }
        set
        {
            this.extension = value;
        }
    }
    public string SplitByColumnName { get; set; } = string.Empty;

    public bool SmartOrdering { get; set; }

    public bool ConvertEpochDates { get; set; }
    public bool DecodeHTML { get; set; }

    /// <summary>
    /// An empty stored value returns String.Empty without calling Encryptor.Decrypt, so an unset
    /// list never reaches the decryptor.
    /// </summary>
    public string GetLastUserURLListDecrypted()
    {
        if (this.LastUsedURLListEncrypted.Length > 0)
            return Encryptor.Decrypt(this.LastUsedURLListEncrypted);
        else
            return String.Empty;
    }
    /// <summary>
    /// Empty input stores an empty string rather than an encrypted empty value, which keeps the
    /// Length check in GetLastUserURLListDecrypted meaningful.
    /// </summary>
    public void SetLastUserURLList(string lastUserURLList)
    {
        if (lastUserURLList.Length > 0)
            this.LastUsedURLListEncrypted = Encryptor.Encrypt(lastUserURLList);
        else this.LastUsedURLListEncrypted = String.Empty;
    }
    /// <summary>
    /// Follows the same empty-passes-through pattern as the URL list; GetNextProxy calls this on
    /// every rotation.
    /// </summary>
    public string GetProxyListDecrypted()
    {
        if (this.ProxyListEncrypted.Length > 0)
            return Encryptor.Decrypt(this.ProxyListEncrypted);
        else
            return String.Empty;
    }

    public void SetProxyList(string proxyList)
    {
        if (proxyList.Length > 0)
            this.ProxyListEncrypted = Encryptor.Encrypt(proxyList);
        else this.ProxyListEncrypted = String.Empty;
    }




    public bool StopProcessingOnError { get; set; }

    /// <summary>
    /// The backing field holds only the encrypted text: each get decrypts it, each set encrypts the
    /// value, and empty strings pass unchanged in both directions.
    /// </summary>
    public string CredentialsPassword
    {
        get
        {
            if (this._credentialsPassword.Length <= 0)
                return string.Empty;
            else
                return Encryptor.Decrypt(this._credentialsPassword);
        }
        set
        {
            this._credentialsPassword = value.Length > 0 ? Encryptor.Encrypt(value) : string.Empty;
        }
    }

    public bool IncludeURLInAColumn { get; set; }

    public bool RemoveAnyDuplicatedRowsWhenAppending { get; set; }

    public SettingValues.CSVFilenameTypeEnum CSVFilenameType { get; set; }

    public int JSONOutputType { get; set; }

    public bool SpecifiedFileNameAutoChangeToZip { get; set; }

    public int SpecifiedFilenameOverwriteMode { get; set; }
    public bool URLTimerEnabled { get; set; }


    public bool RepeatHeaderForNestedData { get; set; }

    public bool PurgeURLDownloadsCache { get; set; } = true;

    public bool CacheValues { get; set; }

    public bool AlsoConvertEmbeddedJSONValues { get; set; }

    public bool ConvertXLSXNumbersAndDateToText { get; set; } = true;

    public bool IncludeCarriageReturn { get; set; } = true;

    /// <summary>
    /// These are nullable so LoadSettings can tell whether an older file supplied them. When
    /// present, they are converted into MultipleFileMergeType or MultipleURLMergeType and then
    /// cleared.
    /// </summary>
    public bool? MultipleFileMerge { get; set; }
    public bool? MultipleURLMerge { get; set; }

    public MultipleItems MultipleFileMergeType { get; set; }
    public bool MultipleFileRemoveDuplicates { get; set; }

    public bool IncludeFilenameInAColumn { get; set; }
    public MultipleItems MultipleURLMergeType { get; set; }
    public bool MultipleURLRemoveDuplicates { get; set; }


    public int OutputChunkMB
    { get; set; } = 100000000;

    /// <summary>
    /// Null here makes GetOutputPath substitute its default folder.
    /// </summary>
    public string outputPath { get; set; }
    public void SetOutputPath(string path)   // To get around issue whereby changing to plain string outputPath = this worked, whereas setting it did not (at least with a default set-initialiser)
    {
        this.outputPath = path;
    }

    /// <summary>
    /// Clearing the field and calling GetOutputPath straight away rebuilds the default path and
    /// creates that folder on disk as a side effect.
    /// </summary>
    public void ResetOutputPath()
    {
        this.outputPath = null;
        this.GetOutputPath();
    }

    public string ColumnNameMarkerForKeysWrittenOnRows { get; set; } = "|";

    public string ColumnValueSuffixForNonKeyValue
    { get; set; } = "-";

    public int MaxArrayItemsOnColumns
    { get; set; } = 20;

    public List<string> ColumnOrderPriority
    { get; set; } = new List<string>();

    public List<ColumnHeadingFilter> MatrixColumns
    { get; set; } = new List<ColumnHeadingFilter>();
    /// <summary>
    /// True only when the SpecifiedFilename type is combined with overwrite mode 1; mode 1 with any
    /// other filename type still gives false.
    /// </summary>
    public bool SpecifiedFilenameAppendRatherThanOverwrite
    {
        get
        {
            return this.CSVFilenameType == SettingValues.CSVFilenameTypeEnum.SpecifiedFilename && this.SpecifiedFilenameOverwriteMode == 1;
        }
    }
    public bool PlaceQuotesAroundEachField { get; set; } = true;

    public List<string> ConcatenatedColumns { get; set; } = new List<string>();
    public string ValidatorString { get; set; } = "{.*?id.*?000Z.*?}";
    public string ConcatenatedColumnsDelimiter { get; set; } = " | ";
    public string ConcatenatedColumnsKeySeparator { get; set; } = ": ";

    public SettingValues.ChunkingTypeEnum ChunkingType { get; set; } = SettingValues.ChunkingTypeEnum.AutomaticallyDetermine;

    public bool EscapeNewLines { get; set; } = true;

    public bool IncludeEmptyValuesInCSVResult { get; set; } = true;

    /// <summary>
    /// This constant has the same value as the initializer of IncludeEmptyValuesInCSVResult.
    /// </summary>
    public const bool cDefaultIncludeEmptyValuesInCSVResult = true;
    public List<string> IDsOnrows { get; set; } = new List<string>();
    public List<int> LevelNumbersToAlwaysShowKeyValuesOnRows { get; set; } = new List<int>();

    public string Delimeter { get; set; } = ",";

    public string LastFolderSelected { get; set; } = string.Empty;
    public bool OpenFileInSpreadsheet { get; set; } = true;

    public string LastUsedURLListEncrypted { get; set; } = string.Empty;

    public string ProxyListEncrypted { get; set; } = string.Empty;

    public bool RememberURLs { get; set; } = true;

    public string CredentialsUsername { get; set; } = string.Empty;

    private string _credentialsPassword = string.Empty;

    public bool IncludeLineBreaksInXML { get; set; } = true;

    public bool WriteUTF8ByteOrderMarkAtTopOfFile { get; set; } = true;

    public int SecondsBetweenURLRequests { get; set; } = 1;

    public int SecondsBetweenURLRequestsTo { get; set; } = 2;

    public string JSONFileNamePattern { get; set; } = "{filename}-{sheetname}.json";

    public string SpecifiedFilename { get; set; } = string.Empty;

    public int URLTimeTimeType { get; set; } = 2;

    public int URLTimeValue { get; set; } = 3;

    /// <summary>
    /// The initializer runs for each new instance, giving 15 in a 32-bit process and 1000
    /// otherwise; a loaded file containing this key replaces the value.
    /// </summary>
    public int MinimumMBForChunking
    { get; set; } = (Is32Bit ? 15 : 1000);

    public string ChunkRegex { get; set; } = @"\{.*?\}";

    public bool ChunkRegexAcceleratedMatching { get; set; } = true;

    public string DefaultMainText { get; set; } = string.Empty;

    public string GoogleSheetID { get; set; } = string.Empty;

    public string GoogleSheetsCredentialsFileName { get; set; } = string.Empty;

    /// <summary>
    /// A Find/Replace pair. System.Text.Json picks the parameterless constructor when a type has
    /// two public constructors, so that constructor lets JSON build instances.
    /// </summary>
    [Serializable]
    public class ColumnRenameRule
    {
        public string Find { get; set; } = string.Empty;
        public string Replace { get; set; } = string.Empty;

        public ColumnRenameRule(string find, string replace)
        {
            this.Find = find;
            this.Replace = replace;
        }

        public ColumnRenameRule()
        {
        }
    }

    /// <summary>
    /// Groups heading filters and value filters so both serialize under the single Filters
    /// property.
    /// </summary>
    [Serializable]
    public class FilterValues
    {
        public FilterValues()
        {
        }

        public List<SettingValues.ColumnHeadingFilter> ColumnHeadings { get; set; } = new List<ColumnHeadingFilter>();

        public List<SettingValues.ColumnValueFilter> ColumnValues { get; set; } = new List<ColumnValueFilter>();
    }

    public FilterValues Filters { get; set; } = new FilterValues();

    /// <summary>
    /// Wraps a list of PreprocessItem entries in its own object, separate from the PreprocessItems
    /// list on SettingValues.
    /// </summary>
    [Serializable]
    public class PreprocessingItemsLargeFile
    {
        public List<PreprocessItem> Items { get; set; } = new List<PreprocessItem>();
    }


    /// <summary>
    /// A Find/Replace text pair; either side missing from JSON stays an empty string.
    /// </summary>
    [Serializable]
    public class PreprocessItem
    {
        public string Find { get; set; } = string.Empty;
        public string Replace { get; set; } = string.Empty;

        public PreprocessItem(string find, string replace)
        {
            this.Find = find;
            this.Replace = replace;
        }

        public PreprocessItem()
        {
        }
    }

    /// <summary>
    /// Matches one value under one heading. Include defaults to true, so a filter read without that
    /// key counts as an include.
    /// </summary>
    [Serializable]
    public class ColumnValueFilter
    {
        public string HeadingName { get; set; } = string.Empty;

        public string ValueName { get; set; } = string.Empty;

        public bool Include { get; set; } = true;

        public ColumnValueFilter(string headingName, string valueName, bool include)
        {
            this.HeadingName = headingName;
            this.ValueName = valueName;
            this.Include = include;
        }

        // Without this we get occasional issues saving or building GUI with filter controls (perhaps to do with inheritance changes)
        public ColumnValueFilter()
        {
        }
    }
    /// <summary>
    /// A heading-level filter with the same Include default; MatrixColumns also uses this type for
    /// its list.
    /// </summary>
    [Serializable]
    public class ColumnHeadingFilter
    {
        public string HeadingName { get; set; } = string.Empty;

        public bool Include { get; set; } = true;

        public ColumnHeadingFilter(string headingName, bool include)
        {
            this.HeadingName = headingName;
            this.Include = include;
        }

        // Without this we get occasional issues saving or building GUI with filter controls (perhaps to do with inheritance changes)
        public ColumnHeadingFilter()
        {
        }
    }

    /// <summary>
    /// Pairs a heading and a value, and each carries its own FormulaType.
    /// </summary>
    public class FormulaCell
    {
        public string Heading { get; set; }
        public FormulaType HeadingType { get; set; }
        public string Value { get; set; }
        public FormulaType ValueType { get; set; }
    }

    /// <summary>
    /// No enum converter is set in the JSON options used here, so System.Text.Json writes these
    /// enums as their numeric values; reordering or inserting members changes what saved files read
    /// back as.
    /// </summary>
    public enum OutputTypes
    {
        Auto,
        CSV
    }

    public enum CSVFilenameTypeEnum
    {
        SystemGenerated,
        SpecifiedFilename,
        GoogleSheet
    }

    public enum MultipleItems
    {
        SeparateCSVFiles,
        MergedCSVFile,
        SeparateWorksheetsWithinXLSX
    }


    /// <summary>
    /// AutomaticallyDetermine is the default for ChunkingType.
    /// </summary>
    public enum ChunkingTypeEnum
    {
        All,
        OneLineAtATime,
        ChunkingSize,
        OneRegexMatchAtATime,
        AutomaticallyDetermine
    }

    public enum ConcatenatedColumnNestingTypeEnum
    {
        SeparateColumns,
        SingleColumn,
        InBrackets,
    }

    public List<FormulaCell> FormulaCells { get; set; } = new List<FormulaCell>();

    public enum FormulaType
    {
        Literal,
        ColumnNameOfRowValue,
    }

    public bool ValidatorStopAtFirstError { get; set; } = true;



    /// <summary>
    /// Builds the default folder only when outputPath is null and stores it back in outputPath, so
    /// later calls return the same value. For example, a stored "C:\Out" comes back as "C:\Out\"
    /// and is created if it is missing.
    /// </summary>
    public string GetOutputPath()
    {
        if (this.outputPath == null)
        {
            // Combines the user's documents folder with a further "Documents" subfolder and then
            // the program's folder, ending with a directory separator.
            string mydocuments = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Documents");
            this.outputPath = System.IO.Path.Combine(mydocuments, "ZalnoNex Hub") + System.IO.Path.DirectorySeparatorChar.ToString();
        }

        if (!this.outputPath.Contains("~")) // Breaks if there is a value such as this (normally generated when running unit-tests):   ~\52191b85-17d7-465d-b73b-4d0e0bfc318b\ProcessResults\
        {                                          // It could break anywhere else in the code, but at the moment it happens when doing Path.Combine
            // Creating the folder here lets every caller write into the returned path without
            // checking it first.
            if (!Directory.Exists(this.outputPath))
                Directory.CreateDirectory(this.outputPath);
        }

        // This runs after the directory check, so the returned value ends in a separator whether
        // it came from the default or from a stored value.
        if (!this.outputPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            this.outputPath += System.IO.Path.DirectorySeparatorChar;

        return this.outputPath;



    }






    /// <summary>
    /// Position of the last proxy handed out. It is private, so it is not serialized and starts at
    /// 0 for each new instance.
    /// </summary>
    int proxyIndex = 0;




    /// <summary>
    /// Rotates through the decrypted proxy list one line at a time, skipping lines that contain
    /// "[". The index advances before it is read, so with lines A, B and C, successive calls return
    /// B, C, A, B. It returns null when the list is empty or every line contains "[".
    /// </summary>
    public string GetNextProxy()
    {
        // The list is re-read and decrypted on each call, so edits take effect on the next call;
        // Trim and RemoveEmptyEntries drop blank lines.
        List<string> proxyLines = this.GetProxyListDecrypted().Trim().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();

        // At least one line without "[" guarantees that the do-while below ends; a list of only
        // bracketed lines would otherwise loop forever.
        if (proxyLines.Where(p => !p.Contains("[")).Count() > 0)
        {
            do
            {
                proxyIndex++;

                // Wrapping at Count also covers a list that has shrunk since the last call. For
                // example, an index of 5 against 3 lines becomes 6 and is reset to 0.
                if (proxyIndex >= proxyLines.Count)
                    proxyIndex = 0; // Start again with first proxy especially if uploading credentials as a last line

            } while (proxyLines[proxyIndex].Contains("["));

            return proxyLines[proxyIndex];
        }
        else
        {
            return null;
        }

    }

    /// <summary>
    /// Reads settings from the given path and applies one-off upgrades for older formats. A missing
    /// file, an empty file or any exception yields a new default instance.
    /// </summary>
    public static SettingValues LoadSettings(string file)
    {
        try
        {
            // One off conversion of old settings files names to new ones
            if (File.Exists("jsoncsv-settings.xml") && !File.Exists("settings.zalnonex"))
                File.Move("jsoncsv-settings.xml", "settings.zalnonex");

            // These renames use relative names, so they act on the current working directory no
            // matter what path is passed in as file.
            if (File.Exists("jsoncsv-filters.xml") && !File.Exists("filters.zalnonex"))
                File.Move("jsoncsv-filters.xml", "filters.zalnonex");
            // Each rename is guarded by File.Exists, so running this again after the move does
            // nothing; an old file is left where it is when the new one already exists, and the
            // new one is read.
            if (File.Exists("settings.jsoncsv") && !File.Exists("settings.zalnonex"))
                File.Move("settings.jsoncsv", "settings.zalnonex");

            if (File.Exists(file))
            {
                // The false argument turns off byte-order-mark detection when the reader picks its
                // encoding.
                using (StreamReader streamReader = new StreamReader(file, false))
                {
                    string text = streamReader.ReadToEnd();
                    // Empty content falls through to the default instance at the end rather than
                    // going to the parser.
                    if (text != null && text != string.Empty)
                    {
                        JsonSerializerOptions options = new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        };
                        SettingValues settings = JsonSerializer.Deserialize<SettingValues>(text, options);
                        if (!text.Contains("ConcatenatedNestingType")) // Then must be earlier filters where options were not either-or; this allowed for invalid option selection
                        {
                            if (settings.ConcatenatedColumns.Count > 0) // Set to 1 Column if we are upgrading from an earlier version with concatenated columns, since it did not used to support multiple columns with concats in any case
                                settings.ConcatenatedNestingType = SettingValues.ConcatenatedColumnNestingTypeEnum.SingleColumn;
                        }

                        // Older files had only the CSV flag. When that flag is true, the JSON flag
                        // is switched on to match; a false CSV flag leaves the JSON flag at its
                        // default of false.
                        if (text.Contains("IncludeEmptyValuesInCSVResult") && !text.Contains("IncludeEmptyValuesInJSONResult"))
                        {
                            if (settings.IncludeEmptyValuesInCSVResult == true)
                            {
                                settings.IncludeEmptyValuesInJSONResult = true;
                                settings.IncludeEmptyValuesInCSVResult = true;
                            }
                        }

                        // An older file with MultipleFileMerge true becomes MergedCSVFile, and
                        // false becomes SeparateCSVFiles. The flag is then nulled, so from here on
                        // only the enum carries the choice.
                        if (settings.MultipleFileMerge != null)
                        {
                            settings.MultipleFileMergeType = ((bool)settings.MultipleFileMerge) ? SettingValues.MultipleItems.MergedCSVFile : SettingValues.MultipleItems.SeparateCSVFiles;
                            settings.MultipleFileMerge = null;
                        }
                        if (settings.MultipleURLMerge != null)
                        {
                            settings.MultipleURLMergeType = ((bool)settings.MultipleURLMerge) ? SettingValues.MultipleItems.MergedCSVFile : SettingValues.MultipleItems.SeparateCSVFiles;
                            settings.MultipleURLMerge = null;
                        }

                        // Keeps the delay range ordered. With a lower bound of 5 and an upper
                        // bound of 2 stored, the upper bound is raised to 5, so both bounds are
                        // equal.
                        if (settings.SecondsBetweenURLRequestsTo < settings.SecondsBetweenURLRequests)
                            settings.SecondsBetweenURLRequestsTo = settings.SecondsBetweenURLRequests;


                        return settings;
                    }
                }
            }
        }
        catch (Exception ec)
        {
            Console.Write("Could not load settings " + ec.Message + ec.StackTrace);
        }
        return new SettingValues();
    }
}
