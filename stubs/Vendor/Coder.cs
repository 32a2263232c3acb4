// Stand-in for the remote numbering server (Jalrinix.Coder): one persistent counter per business name and prefix, codes are prefix + date + sequence.
using Jalrinix.Coder.Coding.Dtos;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Timing;

namespace Jalrinix.Coder.Coding
{
    public class CodeSequence : Entity<Guid>
    {
        public string BusinessName { get; set; }
        public string Prefix { get; set; }
        public int Value { get; set; }

        protected CodeSequence()
        {
        }

        public CodeSequence(Guid id, string businessName, string prefix) : base(id)
        {
            BusinessName = businessName;
            Prefix = prefix;
        }
    }

    public interface ICodeGeneratorAppService
    {
        Task<string> GetNextCodeAsync(GetCodeRequestDto input);
    }

    public class CodeGeneratorAppService : ICodeGeneratorAppService, ITransientDependency
    {
        private readonly IRepository<CodeSequence, Guid> _repository;
        private readonly IClock _clock;

        public CodeGeneratorAppService(IRepository<CodeSequence, Guid> repository, IClock clock)
        {
            _repository = repository;
            _clock = clock;
        }

        /// <summary>The parameters' values make the prefix; the sequence restarts for each prefix.</summary>
        public async Task<string> GetNextCodeAsync(GetCodeRequestDto input)
        {
            var prefix = string.Concat((input.Parameters ?? new List<NameValue>()).Select(p => p.Value)) + _clock.Now.ToString("yyyyMMdd");
            var sequence = await _repository.FindAsync(s => s.BusinessName == input.BusinessName && s.Prefix == prefix)
                           ?? await _repository.InsertAsync(new CodeSequence(Guid.NewGuid(), input.BusinessName, prefix));
            sequence.Value++;
            await _repository.UpdateAsync(sequence, autoSave: true);
            return prefix + sequence.Value.ToString("D4");
        }
    }
}

namespace Jalrinix.Coder.Coding.Dtos
{
    public class GetCodeRequestDto
    {
        public string BusinessName { get; set; }
        public List<NameValue> Parameters { get; set; }
    }
}
