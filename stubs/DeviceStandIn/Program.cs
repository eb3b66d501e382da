/*
 * Stands in for a QI-100 HMI with a QN-100 sensor attached; it is not the device. Runs
 * StandInDevice on 127.0.0.1 at the port given as the first argument (default 10001) until killed.
 */
using BriveRen.StandIn;

using var device = new StandInDevice();
var port = device.Start(args.Length > 0 ? int.Parse(args[0]) : 10001);
Console.WriteLine($"Device stand-in listening on 127.0.0.1:{port} (Ctrl+C to stop).");
Thread.Sleep(Timeout.Infinite);
