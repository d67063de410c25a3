/*
 * Declares two private enumerations nested in the hub window's partial class: one picks between
 * two command-line clients, the other names each screen the hub can route to.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using FileToolsLocal.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow:Window
{
private enum CommandLineMcpClient{OpenClaw,Hermes}
private enum HubRoute{Home,NewProject,ImportChats,Project,Settings,DevicesAndJobs,ShareBrain,Fleet}
}
