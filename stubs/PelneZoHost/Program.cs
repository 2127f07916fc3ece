// The start of the app on the stand-in phone: one command a line from standard input, the page
// printed after each. The end of input puts the app away, as quit does.
using System;
using PelneZoHost;

var phone = new Phone();
Console.Write(phone.Show());
while (true)
{
	var line = Console.ReadLine() ?? "quit";
	Console.WriteLine("> " + line);
	if (!phone.Run(line))
	{
		break;
	}
	Console.Write(phone.Show());
}
