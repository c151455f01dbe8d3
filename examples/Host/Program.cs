// The archiver's part, and no more: dotnet run --project examples/Host -- <unit IP> <archiver IP>
using System;
using System.Linq;
using UnitDriverCommon;
using UnitDriversInterfaces;
using VisioWaveUnitDriver;

string name, version, path, driverGuid, discoveryGuid;
IUnitDriverInfo info = new CVisioWaveUnitDriverInfo();
info.GetDriverInfo(out name, out version, out path);
info.GetDriverGuid(out driverGuid);
info.GetDriverDiscoveryGuid(out discoveryGuid);
Console.WriteLine($"Driver {name} {version} at {path}, Guid {driverGuid}, discovery Guid {discoveryGuid ?? "none"}");

IUnitDriver driver = new VisioWaveUnitDriverComAdapter();
// Both command-line arguments are required: the first is the unit's address and the second is the
// archiver's address, while the control port is fixed at 80.
ResponseMsg connected = Print("Connect", driver.Connect(new ConnectParams { IPv4 = args[0], ControlPort = 80, ArchiverIPv4 = args[1] }));
// Stop here on a failed connect, because the unit Guid read below exists only in a successful
// reply.
if (!connected.IsOk())
{
    return;
}
// The casts expect these specific reply types, so any other reply type throws.
Guid unit = ((OnConnectParams)connected.ResponseParams).UnitGuid;
EntityCaps caps = ((OnGetCapabilitiesParams)Print("GetCapabilities", driver.GetCapabilities(unit)).ResponseParams).UnitCaps;
PrintCaps(caps, "");

// Every video encoder of the unit gets the same sequence of commands, with the stream started
// before its header is asked for and stopped last.
foreach (EntityCaps encoder in caps.GetSubEntityCapsList(EntityType.VideoEncoder))
{
    Send(CommandType.Ping, encoder.Guid);
    Send(CommandType.GetStreamUri, encoder.Guid);
    Send(CommandType.StartStream, encoder.Guid, (ParameterType.VideoFlowType, "unicast_udp"), (ParameterType.Port, "5004"));
    Send(CommandType.GetStreamBitmapHeader, encoder.Guid);
    // The PTZ entity is looked up by the encoder's number, which ties each camera head to its
    // encoder.
    Send(CommandType.PtzMove, caps.GetSubEntityCaps(EntityType.Ptz, encoder.Number).Guid);
    Send(CommandType.GetSequences, encoder.Guid, (ParameterType.StartDate, "2026-12-01T00:00:00"), (ParameterType.EndDate, "2026-12-03T00:00:00"));
    Send(CommandType.PreloadVideo, encoder.Guid, (ParameterType.StartDate, "2026-12-01T08:45:00"), (ParameterType.EndDate, "2026-12-03T00:00:00"));
    Send(CommandType.StopStream, encoder.Guid);
}
Print("SetConfig", driver.SetConfig(unit, new SetConfigParams()));
Print("Disconnect", driver.Disconnect(unit));

// Send shares driver and unit with the top-level code, and turns each (type, value) pair into a
// command parameter.
void Send(CommandType commandType, Guid entity, params (ParameterType, string)[] values)
{
    var command = new Command { CommandType = commandType, EntityGuid = entity };
    foreach (var (type, value) in values)
    {
        command.Params.UpdateOrAdd(type, value);
    }
    Print(commandType + " " + CommonGuidHelpers.GetChannelIdFromExGuid(entity), driver.SendCommand(unit, command));
}

ResponseMsg Print(string call, ResponseMsg response)
{
    var answer = response.ResponseParams;
    Console.WriteLine($"{call}: {answer.StatusCode} {answer.ErrorText}");
    // Only OnCommand replies carry parameters; for any other reply the empty list makes the loop
    // do nothing.
    foreach (var param in (answer as OnCommand)?.Params ?? new())
    {
        Console.WriteLine($"    {param.Type}[{param.Index}] = {param.Value}");
    }
    return response;
}

void PrintCaps(EntityCaps entity, string indent)
{
    // Each nesting level adds four spaces, so sub-entities print as an indented tree.
    Console.WriteLine($"{indent}{entity.EntityType} {entity.Number}: {string.Join(", ", entity.Params.Items.Select(p => p.Type + "=" + p.Value))}");
    entity.SubEntities.ForEach(sub => PrintCaps(sub, indent + "    "));
}
