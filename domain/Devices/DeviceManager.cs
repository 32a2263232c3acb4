/*
 * Gets the next device code from the shared code generator, using the device code sequence's
 * business name and prefix.
 */
using Jalrinix.Coder.Coding;
using Jalrinix.Coder.Coding.Dtos;
using Jalrinix.DeviceManagement.CodeSequences;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.DeviceManagement.Devices;

public interface IDeviceManager
{
    /// <summary>A code no device has had yet.</summary>
    Task<string> GenerateNextCodeAsync();
}

public class DeviceManager : IDeviceManager, ITransientDependency
{
    private readonly ICodeGeneratorAppService _codeGenerator;

    public DeviceManager(ICodeGeneratorAppService codeGenerator)
    {
        _codeGenerator = codeGenerator;
    }

    /// <summary>
    /// The request passes one parameter named "Prefix" that carries DeviceCodeSequence.Prefix. The
    /// returned text comes straight from the generator, with no further change here.
    /// </summary>
    public Task<string> GenerateNextCodeAsync()
        => _codeGenerator.GetNextCodeAsync(new GetCodeRequestDto
        {
            BusinessName = DeviceCodeSequence.BusinessName,
            Parameters = new List<NameValue> { new(nameof(DeviceCodeSequence.Prefix), DeviceCodeSequence.Prefix) }
        });
}
