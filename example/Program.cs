// Placeholder until the example is written.
System.Console.WriteLine("example");
