// Stand-in for Volo.Abp.SettingManagement: setting values per tenant, persisted in the application's database.
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.SettingManagement
{
    public class Setting : Entity<Guid>
    {
        public virtual string Name { get; protected set; }
        public virtual string Value { get; internal set; }
        public virtual string ProviderName { get; protected set; }
        public virtual string ProviderKey { get; protected set; }

        protected Setting()
        {
        }

        public Setting(Guid id, string name, string value, string providerName, string providerKey) : base(id)
        {
            Name = name;
            Value = value;
            ProviderName = providerName;
            ProviderKey = providerKey;
        }
    }

    public interface ISettingManager
    {
        Task<string> GetOrNullAsync(string name, string providerName, string providerKey, bool fallback = true);
        Task SetAsync(string name, string value, string providerName, string providerKey, bool forceToSet = false);
    }

    public class SettingManager : ISettingManager, ITransientDependency
    {
        public const string TenantProviderName = "T";
        private readonly IRepository<Setting, Guid> _repository;
        private readonly ICurrentTenant _currentTenant;

        public SettingManager(IRepository<Setting, Guid> repository, ICurrentTenant currentTenant)
        {
            _repository = repository;
            _currentTenant = currentTenant;
        }

        /// <summary>
        /// When the tenant's own row is missing, this falls back only to a tenant-provider row with
        /// a null key, not to the global or default values that ABP's provider chain would try.
        /// </summary>
        public async Task<string> GetOrNullAsync(string name, string providerName, string providerKey, bool fallback = true)
        {
            providerKey ??= KeyOf(providerName);
            var setting = await _repository.FindAsync(s => s.Name == name && s.ProviderName == providerName && s.ProviderKey == providerKey);
            if (setting == null && fallback && providerName == TenantProviderName && providerKey != null)
            {
                setting = await _repository.FindAsync(s => s.Name == name && s.ProviderName == TenantProviderName && s.ProviderKey == null);
            }
            return setting?.Value;
        }

        /// <summary>
        /// forceToSet is ignored and the value is always stored, unlike ABP, where it decides
        /// whether a value equal to the fallback is kept.
        /// </summary>
        public async Task SetAsync(string name, string value, string providerName, string providerKey, bool forceToSet = false)
        {
            providerKey ??= KeyOf(providerName);
            var setting = await _repository.FindAsync(s => s.Name == name && s.ProviderName == providerName && s.ProviderKey == providerKey);
            if (setting == null)
            {
                await _repository.InsertAsync(new Setting(Guid.NewGuid(), name, value, providerName, providerKey), autoSave: true);
            }
            else
            {
                setting.Value = value;
                await _repository.UpdateAsync(setting, autoSave: true);
            }
        }

        private string KeyOf(string providerName) => providerName == TenantProviderName ? _currentTenant.Id?.ToString() : null;
    }

    public static class TenantSettingManagerExtensions
    {
        public static Task<string> GetOrNullForCurrentTenantAsync(this ISettingManager settingManager, string name, bool fallback = true)
            => settingManager.GetOrNullAsync(name, SettingManager.TenantProviderName, null, fallback);

        public static Task SetForCurrentTenantAsync(this ISettingManager settingManager, string name, string value, bool forceToSet = false)
            => settingManager.SetAsync(name, value, SettingManager.TenantProviderName, null, forceToSet);
    }
}

namespace Volo.Abp.Settings
{
    // Only imported by src; the setting manager lives in Volo.Abp.SettingManagement.
    internal static class SettingsNamespace
    {
    }
}

namespace Volo.Abp.Auditing
{
    // Only imported by src.
    internal static class AuditingNamespace
    {
    }
}
