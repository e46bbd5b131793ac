/*
 * Runs the plate reader on each image path given as an argument. It prints each plate's box and
 * each country reading with its confidence. It returns 1 when no path is given.
 */
using System;
using SimpleLPR3;

// Reads the licence plates in each image given on the command line.
if (args.Length == 0)
{
    Console.WriteLine("usage: Example IMAGE...");
    return 1;
}

foreach (string path in args)
{
    using ISimpleLPR lpr = SimpleLPR.Setup(new EngineSetupParms());
    using IProcessor processor = lpr.createProcessor();
    var candidates = processor.analyze(path);
    Console.WriteLine($"{path}:");
    if (candidates.Count == 0)
        Console.WriteLine("  no plate found");
    foreach (Candidate c in candidates)
    {
        Console.WriteLine($"  plate at {c.bbox.X},{c.bbox.Y} {c.bbox.Width}x{c.bbox.Height}");
        foreach (CountryMatch m in c.matches)
            Console.WriteLine($"    {m.text}  {m.country} ({m.countryISO})  confidence {m.confidence:0.00}");
    }
}
return 0;
