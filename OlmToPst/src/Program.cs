/*
 * Hands the command-line arguments and an OLM converter to the shared tool host, returning its
 * exit code.
 */
using System;
using BriroNor.MailApp;
using BriroNor.Tools.OlmToPst;

static class Program
{
    [STAThread]
    public static int Main(string[] args) => MailToolApp.Run(args, new OlmTool());
}
