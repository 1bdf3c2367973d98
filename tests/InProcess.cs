using System;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace Muckheim.Tests
{
    /// <summary>Shared steps for the tests that run the plug-in's code in this process rather than through the host.</summary>
    internal static class InProcess
    {
        internal static void EnsureLog() => Plugin.Log ??= new ManualLogSource("Muckheim");

        /// <summary>An inactive object, so no Awake runs until the test has set its fields.</summary>
        internal static GameObject Inactive(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        /// <summary>Parses the shipped table, then the table with one edit, which must fail as bad data.</summary>
        internal static void AssertEditRejected(Action<string> parse, string shipped, string find, string replace)
        {
            parse(shipped);
            Assert.Contains(find, shipped);
            Exception error = Record.Exception(() => parse(shipped.Replace(find, replace)));
            Assert.True(error is InvalidDataException || error is YamlDotNet.Core.YamlException, error?.ToString() ?? "no error");
        }

        internal static void AssertInvalid(Action parse, string message) =>
            Assert.Contains(message, Assert.Throws<InvalidDataException>(parse).Message);
    }
}
