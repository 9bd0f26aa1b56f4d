/*
 * Stand-in for the packaged application's Python runtime (runtime/python.exe and pythonw.exe in
 * payload.zip), not a Python. It prints the arguments, working folder and OBRIREN_DATA_HOME that it
 * was started with, each argument in brackets, and exits with 0.
 */
using System;

static class Runtime {
	static int Main(string[] args){
		Console.WriteLine("runtime stand-in: args=["+string.Join("] [",args)+"] cwd="+Environment.CurrentDirectory+" OBRIREN_DATA_HOME="+Environment.GetEnvironmentVariable("OBRIREN_DATA_HOME"));
		return 0;
	}
}
