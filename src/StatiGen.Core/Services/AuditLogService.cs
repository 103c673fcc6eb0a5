/*
 * Records audit entries for sites through the audit log repository and hands age-based cleanup to
 * that same repository. When the caller passes no user, it fills in the current back-office user.
 */
using System;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Repositories;
using Umbraco.Cms.Core.Security;

namespace StatiGen.Core.Services;

public class AuditLogService : IAuditLogService
{
    private const string LevelImportant = "IMPORTANT";
    private const string LevelInformation = "INFORMATION";
    private const string LevelWarning = "WARNING";
    private const string LevelError = "ERROR";
    public const string ActionDeploy = "Deploy";

    private readonly IAuditLogRepository _auditLogRepository;
    private readonly IBackOfficeSecurityAccessor _backOfficeSecurityAccessor;

    public AuditLogService(IAuditLogRepository auditLogRepository, IBackOfficeSecurityAccessor backOfficeSecurityAccessor)
    {
        _auditLogRepository = auditLogRepository;
        _backOfficeSecurityAccessor = backOfficeSecurityAccessor;
    }

    public void Log(int siteId, string action, string actionId, string message, int userId = -100)
    {
        // -100 is the default that means no user was given. Only then is the current back-office
        // user looked up. If there is no security context or no current user, the value stays
        // -100.
        if (userId == -100)
        {
            userId = _backOfficeSecurityAccessor.BackOfficeSecurity?.CurrentUser?.Id ?? -100;
        }
        
        var log = new AuditLog
        {
            UserId = userId,
            SiteId = siteId,
            Action = action,
            ActionId = actionId,
            Message = message,
        };

        _auditLogRepository.Insert(log);
    }

    public void DeleteOldLogs(int days)
    {
        _auditLogRepository.DeleteLogsOlderThanDays(days);
    }
}
