using Jalvitec.Core;

// Imports a subscription file (plain links or base64), lists its profiles and writes the engine
// configuration of the profile whose number is given into the output folder.
if (args.Length != 3 || !int.TryParse(args[1], out var number))
{
    Console.Error.WriteLine("Использование: ImportAndBuild <файл подписки> <номер профиля> <папка вывода>");
    return 2;
}

try
{
    var profiles = ProfileImporter.Import(File.ReadAllText(args[0]));
    for (var i = 0; i < profiles.Count; i++)
    {
        Console.WriteLine($"{i + 1}. {profiles[i].Name} | {ConfigBuilder.GetProtocolLabel(profiles[i])} | {profiles[i].Key}");
    }
    if (number < 1 || number > profiles.Count)
    {
        Console.Error.WriteLine($"В подписке нет профиля с номером {number}.");
        return 1;
    }

    var configuration = ConfigBuilder.Build(profiles[number - 1]);
    Directory.CreateDirectory(args[2]);
    File.WriteAllText(Path.Combine(args[2], "sing-box.json"), configuration.SingBoxJson);
    if (configuration.XrayJson is not null)
    {
        File.WriteAllText(Path.Combine(args[2], "xray.json"), configuration.XrayJson);
    }
    Console.WriteLine($"Конфигурация профиля {number} записана в {Path.GetFullPath(args[2])}");
    return 0;
}
catch (Exception error) when (error is FormatException or NotSupportedException or ArgumentException or IOException)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}
