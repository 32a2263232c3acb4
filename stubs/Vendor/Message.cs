// Stand-in for the outside message server: each sent message is kept as a row (table `Message`); nothing is delivered.
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Messaging
{
    public class Message : Entity<Guid>
    {
        /// <summary>A user, or an organization unit.</summary>
        public Guid Recipient { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }

        protected Message()
        {
        }

        public Message(Guid id, Guid recipient, string title, string text) : base(id)
        {
            Recipient = recipient;
            Title = title;
            Text = text;
        }
    }

    public interface IMessageSender
    {
        Task SendAsync(Guid recipient, string title, string text);
    }

    public class MessageSender : IMessageSender, ITransientDependency
    {
        private readonly IRepository<Message, Guid> _repository;

        public MessageSender(IRepository<Message, Guid> repository)
        {
            _repository = repository;
        }

        public Task SendAsync(Guid recipient, string title, string text)
            => _repository.InsertAsync(new Message(Guid.NewGuid(), recipient, title, text));
    }
}
