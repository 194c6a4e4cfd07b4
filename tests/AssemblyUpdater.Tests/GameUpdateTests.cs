/*
 * Updates the prebuilt game executable once against the new engine, runs the result under mono,
 * and checks each API change by the line the game prints for it and by reading the written module
 * with Mono.Cecil. UpdatedGame does all of this in its constructor, and as an xUnit class fixture
 * it is built once and shared by every test in GameUpdateTests, which only read its results. Each
 * answer line has the form "label: value", which Answer splits. Two tests run update again on
 * their own files: one on the fixture's output, one in place on a fresh copy.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace AssemblyUpdater.Tests
{
    // The game stand-in updated once by `update` to the new engine, then run with the new engine beside it.
    public class UpdatedGame
    {
        /// <summary>
        /// Exit code of the update run; Log holds everything it printed.
        /// </summary>
        public readonly int Code;
        public readonly string Log;
        public readonly string Path;
        public readonly string Output;
        /// <summary>
        /// The updated assembly as read back from Path, used for the reference, attribute and IL
        /// checks.
        /// </summary>
        public readonly ModuleDefinition Module;

        public UpdatedGame()
        {
            var folder = Support.TempFolder();
            Path = System.IO.Path.Combine(folder, "Game.exe");
            (Code, Log) = Support.Update(Support.Game, Path, Support.NewEngine, System.IO.Path.GetDirectoryName(Support.NewEngine), "--disable-cache");
            // The engine is copied next to the output so that the updated game, run from that
            // folder, finds the new engine beside it.
            File.Copy(Support.NewEngine, System.IO.Path.Combine(folder, "UnityEngine.dll"));
            // Support.Mono joins standard output and error, so runtime helper messages end up in
            // Output next to the answers.
            Output = Support.Mono(Path);
            Module = ModuleDefinition.ReadModule(Path);
        }

        // What the game printed for one changed API.
        public string Answer(string label)
        {
            // Single throws unless exactly one line starts with the label and ": ", so a missing
            // or repeated label fails the test; since ": " must follow at once, "retarget" does
            // not match the "retarget-branch: ..." line.
            return Output.Split('\n').Single(line => line.StartsWith(label + ": ")).Substring(label.Length + 2).Trim();
        }

        /// <summary>
        /// Only the short assembly name is compared, so a reference of any version counts.
        /// </summary>
        public bool References(string assembly) => Module.AssemblyReferences.Any(r => r.Name == assembly);

        /// <summary>
        /// Walks the IL of every method with a body in every type of the module, nested ones
        /// included, and keeps instructions whose operand is a method reference of that name; the
        /// declaring type is not compared, and accessors must be given by compiled names such as
        /// get_id.
        /// </summary>
        public IEnumerable<Instruction> CallsOf(string method) => Module.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody)
            .SelectMany(m => m.Body.Instructions).Where(i => (i.Operand as MethodReference)?.Name == method);

        public bool Calls(string method) => CallsOf(method).Any();
    }

    /// <summary>
    /// Receives the one shared UpdatedGame through its constructor.
    /// </summary>
    public class GameUpdateTests : IClassFixture<UpdatedGame>
    {
        readonly UpdatedGame game;

        public GameUpdateTests(UpdatedGame game)
        {
            this.game = game;
        }

        [Fact]
        public void WritesTheGameWithTheCompatibilityAttributeAndThenFindsItUpToDate()
        {
            // The first update of the unmodified game is expected to end with 11.
            Assert.Equal(11, game.Code);
            // The attribute carries the "2.0" passed by Support.Update, then a string array with a
            // single entry of the form UnityEngine: followed by 40 uppercase hex digits.
            var attribute = game.Module.Assembly.CustomAttributes.Single(a => a.AttributeType.Name == "UnityAPICompatibilityVersionAttribute");
            Assert.Equal("2.0", attribute.ConstructorArguments[0].Value);
            // Cecil exposes the array argument as CustomAttributeArgument elements, so the string
            // is unwrapped from the single element.
            var hash = (string)((CustomAttributeArgument[])attribute.ConstructorArguments[1].Value).Single().Value;
            Assert.Matches("^UnityEngine:[0-9A-F]{40}$", hash);

            // Updating the already updated game to a new path must end with 9 and write nothing,
            // which the absence of the .again file shows.
            var again = Support.Update(game.Path, game.Path + ".again", Support.NewEngine, System.IO.Path.GetDirectoryName(Support.NewEngine));
            Assert.Equal(9, again.Code);
            Assert.False(File.Exists(game.Path + ".again"));
        }

        [Fact]
        public void UpdatesInPlaceAndFindsItUpToDateThoughAGivenProviderIsNotReferenced()
        {
            var path = System.IO.Path.Combine(Support.TempFolder(), "Game.exe");
            File.Copy(Support.Game, path);
            // Mono.Cecil.dll from the test's own folder is passed as a second config provider next
            // to the new engine, and both runs are expected to give the same codes as without it.
            var unreferenced = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Mono.Cecil.dll");
            // Input and output are the same path, so the second run reads the file the first run
            // rewrote.
            var args = new[] { "update", "--assembly", path, "--output", path, "--api-version", "2.0", "--config-providers", Support.NewEngine, unreferenced, "--search-paths", System.IO.Path.GetDirectoryName(Support.NewEngine) };

            // 11 for the first rewrite, then 9 for the same arguments on its result.
            Assert.Equal(11, Support.Run(args).Code);
            Assert.Equal(9, Support.Run(args).Code);
        }

        [Fact]
        public void MovesATypeToAnotherNamespace()
        {
            Assert.Equal("new engine: UnityEngine.Grid", game.Answer("moved-namespace"));
        }

        [Fact]
        public void MovesATypeToAnotherAssemblyAndDropsTheOldReference()
        {
            Assert.Equal("new engine: UnityEngine Compass", game.Answer("moved-assembly"));
            // The reference to the old module must be removed from the module, not just left
            // unused.
            Assert.False(game.References("UnityEngine.ExtraModule"));
        }

        [Fact]
        public void ReplacesObsoleteAndRenamedTypes()
        {
            Assert.Equal("new engine: Light", game.Answer("type-obsolete"));
            Assert.Equal("new engine: AudioClip", game.Answer("renamed-type"));
        }

        [Fact]
        public void MovesAWholeAssembly()
        {
            Assert.Equal("new engine: UnityEngine Terrain", game.Answer("merged-assembly"));
            // Here too the former assembly must no longer be referenced after all its types moved.
            Assert.False(game.References("UnityEngine.OldModule"));
        }

        [Fact]
        public void ReplacesRenamedAndMovedMembers()
        {
            Assert.Equal("new engine: GameObject.Enable()", game.Answer("rename-method"));
            Assert.Equal("new engine: GameObject.visible", game.Answer("rename-property"));
            Assert.Equal("new engine: GameObject.tag", game.Answer("rename-field"));
            Assert.Equal("new engine: GameObject.Pressed", game.Answer("rename-event"));
            Assert.Equal("new engine: SceneManager.LoadScene(Main)", game.Answer("move-member"));
            // A call the game compiled as an instance call now prints the static SceneManager
            // result.
            Assert.Equal("new engine: SceneManager.GetActiveSceneName()", game.Answer("instance-to-static"));
        }

        [Fact]
        public void RetargetsACallToItsFirstArgument()
        {
            // The printed text shows the method running on the Sword object with the remaining
            // arguments.
            Assert.Equal("new engine: GameObject(Sword).AttachTo(Player, hand)", game.Answer("retarget"));
        }

        [Fact]
        public void DropsRemovedParameters()
        {
            Assert.Equal("new engine: GameObject.SendMessage(hello)", game.Answer("remove-parameters"));
        }

        [Fact]
        public void RemovesCallsOfStaticAndInstanceMethods()
        {
            Assert.Equal("returned", game.Answer("remove-static"));
            Assert.Equal("returned", game.Answer("remove-instance"));
            // Both removed methods must be absent from the IL; "returned" shows the code after
            // each removed call still ran.
            Assert.False(game.Calls("SetLegacyMode") || game.Calls("SetLegacyFlags"));
        }

        [Fact]
        public void KeepsTheCodePutBeforeACallOnTheWayOfABranchToIt()
        {
            // Each -branch label repeats a change above at a call reached by a branch, and must
            // print the same answer as its straight-line form.
            Assert.Equal("new engine: SceneManager.GetActiveSceneName()", game.Answer("instance-to-static-branch"));
            Assert.Equal("new engine: GameObject(Sword).AttachTo(Player, hand)", game.Answer("retarget-branch"));
            // Unlike the straight-line string-based case, the branched GetComponent("Collider") is
            // expected to go through the runtime helper, print null and log that it was not
            // resolved.
            Assert.Equal("null", game.Answer("string-based-branch"));
            Assert.Contains("APIUpdaterRuntimeHelpers: GetComponent(\"Collider\") on Player not resolved", game.Output);
            Assert.Equal("returned", game.Answer("remove-static-branch"));
            Assert.Equal("returned", game.Answer("remove-instance-branch"));
            Assert.Equal("new engine: GameObject.SendMessage(hello)", game.Answer("remove-parameters-branch"));
        }

        [Fact]
        public void ConvertsTheNewMemberTypeBackToTheFormerOne()
        {
            // The new getter returns System.Int32 and is directly followed by conv.i8, which
            // widens the value to the 64-bit type the game code expects; the game prints 2002.
            Assert.Equal("2002", game.Answer("member-type"));
            var call = game.CallsOf("get_id").Single();
            Assert.Equal("System.Int32", ((MethodReference)call.Operand).ReturnType.FullName);
            Assert.Equal(OpCodes.Conv_I8, call.Next.OpCode);
        }

        [Fact]
        public void ReplacesAPropertyGetWithGetComponent()
        {
            Assert.Equal("new engine: Rigidbody of Player", game.Answer("property-get"));
            // No get_rigidbody call may remain anywhere in the IL once it is replaced by
            // GetComponent.
            Assert.False(game.Calls("get_rigidbody"));
        }

        [Fact]
        public void ReplacesAStringBasedGetComponentWithTheGenericOne()
        {
            Assert.Equal("new engine: Collider of Player", game.Answer("string-based"));
        }

        [Fact]
        public void RoutesAnUnresolvedComponentNameToTheRuntimeHelper()
        {
            Assert.Equal("null", game.Answer("string-based-unresolved"));
            // The helper's message names the component, the object, the path of the game before
            // updating (Support.Game, not the updated copy) and the calling method in Program.
            Assert.Contains($"APIUpdaterRuntimeHelpers: GetComponent(\"NoSuchComponent\") on Player not resolved (Assembly: {Support.Game} Method: System.Object Program/", game.Output);
        }
    }
}
