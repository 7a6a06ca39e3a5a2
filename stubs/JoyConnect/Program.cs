// Stand-in for the application the updater installs: it only prints the version its assembly was built with.
System.Console.WriteLine($"JoyConnect {typeof(Program).Assembly.GetName().Version}");
