/*
 * Command-line entry point that runs one of three verbs: update an assembly, check whether an
 * assembly publishes updater configurations, or show a stored dependency graph. The update path
 * builds an AssemblyUpdaterContext from the assembly and its search folders and stops early when
 * AssemblyIsUpToDate says so. Otherwise it picks a configuration provider from referenced
 * assemblies with updated APIs, runs the AssemblyUpdaterPipeline and writes the result with a
 * UnityAPICompatibilityVersionAttribute stamped in. Each verb reports its outcome as a
 * ReturnValues code, and any exception escaping Main becomes InternalError.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommandLine;
using Mono.Cecil;
using Mono.Cecil.Rocks;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using AssemblyUpdater.Core;
using AssemblyUpdater.Extensions;
using System.Diagnostics;
using System.Reflection.PortableExecutable;
using System.Reflection.Metadata;

namespace AssemblyUpdater.Application 
{
  
  public class Program
  {
    public static int Main(string[] args)
    {
      try
      {
        var logger = Utils.ConsoleListenerWithLogLevelFromEnvironmentVarFor("AssemblyUpdater", LogLevel.Warning);
        // The same listener becomes the default and is passed to every handler, so all diagnostics
        // go through one sink.
        LoggingService.DefaultListener = logger;

        // Captured by the handler lambdas; only the handler for the parsed verb runs, and a parse
        // failure sets InvalidCommandLine instead.
        var returnValue = 0;
        new CommandLine.Parser(p => p.HelpWriter = Console.Out)
          .ParseArguments<UpdateOptions, CheckUpdaterConfigOptions, DependencyGraph>(args)
          .WithParsed<UpdateOptions>(o =>
          {
            LogStartupTime(logger, o.TimeStamp);
            var context = AssemblyUpdaterContext.From(o.Assembly, SearchPathsFrom(o.AssemblySearchFolders).ToArray(), logger);
            // The up-to-date check comes before any configuration provider is computed or the
            // pipeline runs, so unchanged assemblies cost only this check.
            if (AssemblyIsUpToDate(context, o.APIVersion, o.ConfigurationProviders))
            {
              returnValue = ReturnValues.UpToDate;
              return;
            }
            returnValue = UpdateAssembly(o, context);
          })
          .WithParsed<CheckUpdaterConfigOptions>(o =>
          {
            LogStartupTime(logger, o.TimeStamp);
            var assemblyPath = o.Assembly;
            logger.Log(LogLevel.Informational, $"Checking assembly '{assemblyPath}' for updater configurations.");
            returnValue = AssemblyPublishesUpdaterConfigs(logger, assemblyPath);
          })
          .WithParsed<DependencyGraph>(o =>
          {
            var inputPath = o.Input;
            logger.Log(LogLevel.Informational, $"Showing dependency graph stored in '{inputPath}'.");
            returnValue = ShowDependencyGraph(inputPath, o.ExcludeNonUpdateConfigs);
          })
          .WithNotParsed(errs => returnValue = ReturnValues.InvalidCommandLine);

        return returnValue;
      }
      catch (Exception e)
      {
        // Any unhandled failure is printed to standard error and mapped to InternalError rather
        // than escaping as a crash.
        Console.Error.WriteLine(e);
        return ReturnValues.InternalError;
      }
    }

    static int ShowDependencyGraph(string dependencyGraphFilePath, bool excludeNonUpdateConfigs)
    {
      DependencyGraphHandler.Show(dependencyGraphFilePath, excludeNonUpdateConfigs);
      return ReturnValues.Success;
    }

    /// <summary>
    /// Order matters here: Configuration must be set on the context before the pipeline runs, and
    /// the output file is only opened once the pipeline has neither cancelled nor found nothing to
    /// change.
    /// </summary>
    static int UpdateAssembly(UpdateOptions config, AssemblyUpdaterContext context)
    {
      var requiredConfigurationAssemblies = context.Assembly.ReferencedAssembliesWithUpdatedAPIs(config.ConfigurationProviders);
      context.Configuration = ConfigurationProviderFrom(requiredConfigurationAssemblies, config, context.SearchPaths);

      var assemblyUpdaterPipeline = new AssemblyUpdaterPipeline();
      assemblyUpdaterPipeline.Run(context);

      if (context.Cancel)
      {
        return ReturnValues.OperationCancelled;
      }

      if (!context.RequireUpdate)
      {
        return ReturnValues.Success;
      }

      // FileMode.Create truncates an existing output file, which is why this happens only after an
      // update is known to be needed.
      using (var stream = File.Open(config.OutputPath.Trim(), FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
      {
        // Added just before writing, so the version attribute is part of the persisted assembly
        // but never seen by the pipeline steps.
        AddAPICompatibilityVersionAttribute(context, config.APIVersion, requiredConfigurationAssemblies);
        // Symbols are written only when the input assembly has a related debug symbols file.
        var writerParameters = new WriterParameters
        {
          WriteSymbols = config.Assembly.HasRelatedDebugSymbolsFile()
        };
        context.Assembly.Write(stream, writerParameters);
      }

      return ReturnValues.UpdatesApplied;
    }

    static ConfigurationProvider ConfigurationProviderFrom(
      IEnumerable<string> configurationAssemblies,
      UpdateOptions assemblyOptions,
      string[] additionalSearchPaths)
    {
      var defaultConfiguration = DefaultConfiguration.Provider;
      // With no configuration assemblies the shared default provider is returned as is, and its
      // Target is left untouched.
      if (!configurationAssemblies.Any())
        return defaultConfiguration;

      // A null cache path is what disables caching when DisableCache is set.
      var cachePath = assemblyOptions.DisableCache ? null : Utils.GetCachePathRoot();
      var provider = configurationAssemblies.ComputeConfigurationProvider(
        cachePath, 
        defaultConfiguration, 
        null, 
        additionalSearchPaths);
      provider.Target = APIUpdaterType.Patching;
      return provider;
    }

    /// <summary>
    /// Reads raw metadata through System.Reflection.Metadata and returns
    /// ContainsUpdaterConfigurations on the first custom attribute anywhere in the metadata that
    /// qualifies. Non-ECMA-335 metadata or a target framework not valid on this OS falls through to
    /// Success.
    /// </summary>
    static int AssemblyPublishesUpdaterConfigs(IAPIUpdaterListener logger, string assemblyPath)
    {
      using (var file = File.OpenRead(assemblyPath))
      {
        using (PEReader peReader = new PEReader(file))
        {
          MetadataReader reader = peReader.GetMetadataReader();
          if (reader.MetadataKind == System.Reflection.Metadata.MetadataKind.Ecma335 && AssemblyUpdaterUtils.IsTargetFrameworkValidOnCurrentOS(reader))
          {
            foreach (var customAttributeHandle in reader.CustomAttributes)
            {
              System.Reflection.Metadata.CustomAttribute attribute = reader.GetCustomAttribute(customAttributeHandle);
              if (IsUpgradable(reader, attribute))
              {
                logger.Log(LogLevel.Informational, $"Assembly {assemblyPath} publishes update configurations.");
                return ReturnValues.ContainsUpdaterConfigurations;
              }
            }
          }
        }
      }

      logger.Log(LogLevel.Informational, $"Assembly {assemblyPath} does not publish update configurations.");
      return ReturnValues.Success;
    }

    /// <summary>
    /// MovedFromAttribute is matched by substring of its full type name; ObsoleteAttribute must
    /// match exactly and carry the upgradable marker in its message.
    /// </summary>
    static bool IsUpgradable(MetadataReader reader, System.Reflection.Metadata.CustomAttribute entry)
    {
      var typeName = entry.FullTypeName(reader);
      var name = entry.Constructor.Name(reader);

      // .ctor(System.String) : void is the signature of both ObsoleteAttribute and MovedFromAttribute.
      if (name == ".ctor" && typeName.Contains("MovedFromAttribute"))
        return true;

      if (name == ".ctor" && typeName == typeof(ObsoleteAttribute).FullName)
      {
        var blobReader = reader.GetBlobReader(entry.Value);
        blobReader.ReadInt16(); // Format.
        // The first fixed constructor argument is the message; the attribute counts as upgradable
        // when it contains "(UnityUpgradable)", ignoring case.
        var msg = blobReader.ReadSerializedString();
        return msg.IndexOf("(UnityUpgradable)", StringComparison.InvariantCultureIgnoreCase) >= 0;
      }

      return false;
    }

    static void AddAPICompatibilityVersionAttribute(AssemblyUpdaterContext context, string apiVersion, IList<string> configProviderPaths)
    {
      var module = context.Assembly.MainModule;
      var ts = module.TypeSystem;
      // The first reference named UnityEngine or UnityEngine.CoreModule supplies the scope for the
      // attribute type.
      var unityRef = module.AssemblyReferences.FirstOrDefault(a => a.Name == "UnityEngine" || a.Name == "UnityEngine.CoreModule");
      if (unityRef == null)
      {
        // Project is configured to not have a reference to UnityEngine.
        return;
      }

      // The constructor reference is built by hand with a (string, string[]) signature; HasThis is
      // true because constructors are instance methods.
      var ctor = new MethodReference(
        ".ctor",
        ts.Void,
        new Mono.Cecil.TypeReference("UnityEngine", "UnityAPICompatibilityVersionAttribute", module, unityRef))
      {
        ExplicitThis = false,
        HasThis = true
      };
      ctor.Parameters.Add(new ParameterDefinition(ts.String));
      ctor.Parameters.Add(new ParameterDefinition(ts.String.MakeArrayType()));

      var attr = new Mono.Cecil.CustomAttribute(module.ImportReference(ctor));
      // The array argument carries one hash per configuration provider path.
      var hashes = configProviderPaths.HashesFor();
      attr.ConstructorArguments.Add(new CustomAttributeArgument(ts.String, apiVersion));
      attr.ConstructorArguments.Add(new CustomAttributeArgument(ts.String.MakeArrayType(), hashes.Select(item => new CustomAttributeArgument(ts.String, item)).ToArray()));
      // Matched by simple type name in any namespace, and materialised with ToArray so removal
      // does not change the collection being enumerated; afterwards only the newly added attribute
      // has that name.
      foreach (var unityApiCompatibilityCandidate in context.Assembly.CustomAttributes
        .Where(candidate => candidate.Constructor.DeclaringType.Name == "UnityAPICompatibilityVersionAttribute").ToArray())
      {
        context.Assembly.CustomAttributes.Remove(unityApiCompatibilityCandidate);
        context.Listener.Log(LogLevel.Informational, "Removing existing UnityAPICompatibilityVersionAttribute from assembly.");
      }
      context.Assembly.CustomAttributes.Add(attr);
    }

    /// <summary>
    /// Returns false only for PotentialCandidateForUpdating; Windows Runtime assemblies and every
    /// other state count as up to date. The finally block logs the elapsed time on every return
    /// path.
    /// </summary>
    static bool AssemblyIsUpToDate(AssemblyUpdaterContext context, string apiVersion, IEnumerable<string> configProviders)
    {
      var stopwatch = new Stopwatch();

      try
      {
        stopwatch.Start();
        if (context.Assembly.Name.IsWindowsRuntime)
          return true;

        var updateDecision = context.Assembly.IsPotentialCandidateForUpdating(apiVersion, configProviders);
        switch (updateDecision)
        {
          case AssemblyObsoleteAPIUsageState.PotentialCandidateForUpdating:
            return false;
          case AssemblyObsoleteAPIUsageState.NoReferencesToAssembliesWithUpdaterConfig:
            context.Listener.Log(LogLevel.Informational,$"Assembly {context.AssemblyPath} does not reference any assemblies with updated API");
            break;
        }
        return true;
      }
      finally
      {
        context.Listener.Log(LogLevel.Informational, $"Time to check for API compatibility attribute: {stopwatch.ElapsedMilliseconds} ms");
      }
    }

    /// <summary>
    /// Returns the attribute whose first constructor argument is a string equal to apiVersion;
    /// SingleOrDefault throws if more than one attribute matches.
    /// </summary>
    static Mono.Cecil.CustomAttribute GetCompatibilityVersionFrom(Mono.Cecil.AssemblyDefinition assembly, string apiVersion)
    {
      if (!assembly.HasCustomAttributes)
        return null;
      return assembly.CustomAttributes.SingleOrDefault(
        ca =>
        {
          if (ca.AttributeType.FullName == "UnityEngine.UnityAPICompatibilityVersionAttribute" && ca.HasConstructorArguments)
          {
            if (ca.ConstructorArguments[0].Type == assembly.MainModule.TypeSystem.String)
              return (string)ca.ConstructorArguments[0].Value == apiVersion;
          }
          return false;
        }
      );
    }

    static IEnumerable<string> SearchPathsFrom(params string[] searchPathExpressions)
    {
      // Split all search patch expressions on Path.PathSeparator, but not if they are escaped with a backslash.
      foreach (var searchExpressions in searchPathExpressions)
      {
        // The negative lookbehind keeps a separator preceded by a backslash inside its segment:
        // with ':' as separator, "x\:y:z" splits into "x\:y" and "z", and the empty segment in
        // "a::b" is dropped.
        var escapedSearchPaths = Regex.Split(searchExpressions, $@"(?<!\\){Path.PathSeparator}").Where(path => !string.IsNullOrEmpty(path));
        foreach (var searchPath in escapedSearchPaths
          .Select(p => p.Unquote().UnEscape(Path.PathSeparator)))
        {
          // Lazy iterator, so splitting happens only as the caller enumerates (here on ToArray).
          yield return searchPath;
        }
      }
    }

    /// <summary>
    /// timeStamp is in DateTime ticks of 100 ns; a nonpositive or future timestamp logs nothing.
    /// For example, a difference of 5,000,000 ticks logs 500 ms.
    /// </summary>
    static void LogStartupTime(IAPIUpdaterListener logger, long timeStamp)
    {
      var currentTimestamp = System.DateTime.Now.Ticks;
      var startTime = currentTimestamp - timeStamp;
      if (timeStamp <= 0
        || startTime < 0)
        return;
      logger.Log(LogLevel.Informational, $"Time to start updater: {(long)new TimeSpan(startTime).TotalMilliseconds} ms");
    }
  }
}
