/*
 * Builds an intrusion detection role with two areas, two inputs, one output and three output
 * behaviors. It stores extension settings that tie access control unit AC-1 to an endpoint, then
 * initializes the extension with that role. Unless PANEL-1 is already enrolled, it creates a
 * driver for it and waits up to 30 seconds for the unit to run. It then turns each line of
 * standard input into a host action and prints the result with the panel. Add fills s_entities
 * while the role is built, and CreateAction later resolves command names to recipients through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Lantedor.IntrusionDetection.Gimp.Client;
using Lantedor.IntrusionExtensions.ICT.Common;
using Lantedor.IntrusionExtensions.ICT.Common.Xml;
using Lantedor.IntrusionExtensions.ICT.Driver;
using Lantedor.Sdk;
using Lantedor.Sdk.Actions;
using Lantedor.Sdk.Entities;
using Lantedor.Sdk.Intrusion;
using Lantedor.Sdk.Intrusion.Enumerations;

namespace Lantedor.IntrusionExtensions.ICT.Example
{
    /// <summary>
    /// Does the host's part with the stand-ins: starts the extension, enrols one panel and hands it
    /// the commands read from standard input.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Printed whenever CreateAction returns null. Each name after the verb must be an entity
        /// name that was given to Add.
        /// </summary>
        private const string Usage = "usage: arm|disarm|ack|silence|alarm AREA... | bypass|unbypass INPUT... | output OUTPUT on|off|pulse | diagnose | state";

        /// <summary>
        /// Maps each entity name to the entity returned by the engine, ignoring case, so "area1"
        /// and "Area1" find the same area. Verbs are compared case-sensitively, so "ARM" is not a
        /// command.
        /// </summary>
        private static readonly Dictionary<string, Entity> s_entities = new Dictionary<string, Entity>(StringComparer.OrdinalIgnoreCase);

        private static async Task Main()
        {
            // Both are disposed when Main leaves this block, including on the early return for an
            // enrolled panel.
            using (var gimp = new GimpServer("https://localhost/", "operator", "secret"))
            using (var extension = new ICTIntrusionRoleExtension())
            {
                // The panel is registered under serial AC-1, the same serial the settings and the
                // enrolment data use below.
                var panel = gimp.AddPanel("PANEL-1", "AC-1");
                var role = new IntrusionDetectionRole();
                // Its Guid goes into the settings below, so the unit must be added to the engine
                // before they are built.
                var accessControlUnit = role.Engine.Add(new Unit { Name = "AC-1" });
                foreach (var name in new[] { "Area1", "Area2" })
                {
                    Add(role, new IntrusionArea { Name = name, PhysicalName = name });
                }

                foreach (var name in new[] { "Input1", "Input2" })
                {
                    Add(role, new AlarmPanelInputDevice { Name = name, PhysicalName = name });
                }

                Add(role, new AlarmPanelOutputDevice { Name = "Output1", PhysicalName = "Output1" });
                Add(role, new OutputBehavior { Name = "on", Type = OutputBehaviorType.Active });
                Add(role, new OutputBehavior { Name = "off", Type = OutputBehaviorType.Inactive });
                // If nothing replaces it on the same output, the pulse gives an on tick at once
                // and an off tick two seconds later.
                Add(role, new OutputBehavior { Name = "pulse", Type = OutputBehaviorType.Pulse, Duration = TimeSpan.FromSeconds(2) });

                var settings = new ExtensionXml();
                settings.AccessControlUnits.Add(new AccessControlUnitInfoXml
                {
                    AccessControlUnit = accessControlUnit.Guid,
                    AccessControlUnitSerial = "AC-1",
                    EndPointConnection = new EndPointConnectionXml { Hostname = "localhost", UserName = "operator", Password = "secret" }
                });
                // The settings are stored in the role before the extension is initialized with
                // that role.
                await role.SetRoleExtensionSettings(Constants.ExtensionId, settings.Serialize());
                await extension.InitializeAsync(Guid.NewGuid(), role);

                var addUnitInfo = new AddIntrusionUnitInfo
                {
                    ExtraSettings = new EnrollmentXml { PanelId = "PANEL-1", AccessControlUnitSerialNumber = "AC-1" }.Serialize(),
                    IpEndPoint = new IPEndPoint(IPAddress.Loopback, 443),
                    Product = "Intrusion panel"
                };
                // Only a true answer stops here; any other answer lets enrolment go on.
                if (await extension.IsUnitAlreadyEnrolledAsync(new List<Guid>(), addUnitInfo) == true)
                {
                    Console.WriteLine("PANEL-1 is already enrolled.");
                    return;
                }

                var driver = await extension.CreateDriver(addUnitInfo);
                var unit = role.Engine.Add(new IntrusionUnit { Name = "PANEL-1" });
                await driver.InitializeAsync(unit.Guid, role);
                // Waits at most 300 × 100 ms = 30 s, then goes on either way; the state printed
                // next shows whether the unit reached Running.
                for (var i = 0; i < 300 && unit.RunningState != EntityState.Running; i++)
                {
                    await Task.Delay(100);
                }

                Console.WriteLine($"Unit {unit.Name}: {unit.RunningState}");

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    // Empty entries are dropped, so "arm  Area1" gives ["arm", "Area1"], and a
                    // blank or spaces-only line gives no words and is skipped.
                    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0)
                    {
                        continue;
                    }

                    if (words[0] == "diagnose")
                    {
                        foreach (var item in await driver.DiagnoseUnit())
                        {
                            Console.WriteLine(item);
                        }

                        continue;
                    }

                    if (words[0] == "state")
                    {
                        Console.WriteLine($"Unit {unit.Name}: {unit.RunningState}; panel {panel}");
                        continue;
                    }

                    var action = CreateAction(words);
                    if (action == null)
                    {
                        Console.WriteLine(Usage);
                        continue;
                    }

                    var result = await driver.ExecuteAction(action);
                    // An output is set by the output manager's tick, which does not wait for the panel.
                    if (action is TriggerOutputAction)
                    {
                        // 200 ms covers the immediate tick of the on and off behaviors. The off
                        // tick of a two-second pulse comes only after this print, so a pulse shows
                        // as on.
                        await Task.Delay(200);
                    }

                    Console.WriteLine($"{result}: {panel}");
                }
            }
        }

        private static void Add(IntrusionDetectionRole role, Entity entity)
        {
            // The indexer replaces any entity already stored under the same name instead of
            // throwing.
            s_entities[entity.Name] = role.Engine.Add(entity);
        }

        /// <summary>
        /// The action a command line asks for, or null when the line cannot be read.
        /// </summary>
        private static Lantedor.Sdk.Actions.Action CreateAction(string[] words)
        {
            Lantedor.Sdk.Actions.Action action;
            // The names after the verb. For most verbs they are all recipients; for output the
            // last one names the behavior.
            var names = words.Skip(1).ToList();
            switch (words[0])
            {
                case "arm":
                    // Arming always uses master scope, immediate timing and normal type; the
                    // command line cannot choose other options.
                    action = new ArmIntrusionAreaAction { ArmingData = { Scope = ArmingScope.Master, Timing = ArmingTiming.Immediate, Type = ArmingType.Normal } };
                    break;
                case "disarm":
                    action = new DisarmIntrusionAreaAction();
                    break;
                case "ack":
                    action = new AcknowledgeIntrusionAreaAlarmAction();
                    break;
                case "silence":
                    action = new SilenceIntrusionAreaAlarmAction();
                    break;
                case "alarm":
                    action = new TriggerIntrusionAlarmAction();
                    break;
                case "bypass":
                    action = new BypassInputAction();
                    break;
                case "unbypass":
                    action = new UnbypassInputAction();
                    break;
                // For "output Output1 pulse", names is [Output1, pulse] and pulse must be an
                // OutputBehavior entity. Removing index 1 leaves [Output1] as the recipient.
                // "output Output1" or an unknown behavior fails the guard and falls to default,
                // giving null.
                case "output" when names.Count == 2 && s_entities.TryGetValue(names[1], out var behavior) && behavior is OutputBehavior:
                    action = new TriggerOutputAction { OutputBehavior = behavior.Guid };
                    names.RemoveAt(1);
                    break;
                default:
                    return null;
            }

            // A verb without names, or any name missing from s_entities, gives null. For example,
            // "arm Area1 Area9" builds nothing.
            if (names.Count == 0 || !names.All(s_entities.ContainsKey))
            {
                return null;
            }

            // Recipients are added in command order, as the Guids of the stored entities.
            action.AllRecipients.AddRange(names.Select(name => s_entities[name].Guid));
            return action;
        }
    }
}
