// Kutubxona namunasi: matnni berilgan yo'nalish bo'yicha o'giradi.
// dotnet run --project example -- YO'NALISH MATN...
using System;
using System.Linq;
using System.Text;
using SyneTec.Core.Transliteration;

// Takes a direction from the first argument and the remaining arguments as text, resolves a
// converter and prints the result; an unresolved direction lists valid ones and exits with 1.
// Output is UTF-8 without a byte order mark.
Console.OutputEncoding = new UTF8Encoding(false);

string direction = args.Length > 0 ? args[0] : "";
string text = string.Join(" ", args.Skip(1));

var convert = UzTransliterator.ResolveDirection(direction, text, allowLatin2026: true);
if (convert == null)
{
    // Reads the public fields of TransliterationDirections by reflection, so any field added there
    // shows up in this list.
    var directions = typeof(TransliterationDirections).GetFields().Select(f => (string?)f.GetValue(null));
    Console.Error.WriteLine("Noma'lum yo'nalish: " + direction);
    Console.Error.WriteLine("Yo'nalishlar: " + string.Join(", ", directions));
    return 1;
}

Console.WriteLine(convert(text));
return 0;
