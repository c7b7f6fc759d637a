/*
 * Holds the product-management records of a STEP model: a protocol definition, group assignments,
 * approvals, and the links that tie approvals to dates, people and roles. Each entity is built
 * with only its id. SetReferences then gives it the raw ids of the entities it points to, and
 * ResolveReferences later turns those ids into object links using a map of every parsed entity.
 * SetReferences must therefore run before ResolveReferences. A lookup that misses, or that finds
 * an entity of the wrong type, leaves the link as it was. ToDisplayString builds a one-line
 * summary from the resolved links and prints placeholder text when a link is null.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

using System;
using System.Collections.Generic;

/// <summary>
/// Represents an APPLICATION_PROTOCOL_DEFINITION entity that defines the application protocol
/// </summary>
internal class ApplicationProtocolDefinition : StepEntity
{
    internal string Status { get; set; } = "";
    internal string ApplicationInterpretedModelSchemaName { get; set; } = "";
    internal int ApplicationProtocolYear { get; set; }
    internal ApplicationContext? ApplicationContext { get; set; }
    /// <summary>
    /// Raw id kept until ResolveReferences runs; the int widens to the long keys of the entity map
    /// with no loss.
    /// </summary>
    private int _applicationContextId;

    internal ApplicationProtocolDefinition(long id) : base(id, "APPLICATION_PROTOCOL_DEFINITION")
    {
    }

    internal void SetReferences(int applicationContextId)
    {
        _applicationContextId = applicationContextId;
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // The type test matters: an id that exists but names another kind of entity is ignored, so
        // ApplicationContext keeps its earlier value instead of holding a mismatched object.
        if (entityMap.TryGetValue(_applicationContextId, out var ac) && ac is ApplicationContext appContext)
        {
            ApplicationContext = appContext;
        }
    }

    internal override string ToDisplayString()
    {
        return $"APPLICATION_PROTOCOL_DEFINITION '{Status}' - {ApplicationInterpretedModelSchemaName}";
    }
}

/// <summary>
/// Represents an APPLIED_GROUP_ASSIGNMENT entity that assigns items to a group
/// </summary>
internal class AppliedGroupAssignment : StepEntity
{
    internal string Description { get; set; } = "";
    internal List<StepEntity> Items { get; set; } = new();
    /// <summary>
    /// Ordered ids of the grouped items. SetReferences stores the caller's list object itself, so
    /// later changes to that list show up at the next resolve.
    /// </summary>
    private List<long> _itemIds = new();

    internal AppliedGroupAssignment(long id) : base(id, "APPLIED_GROUP_ASSIGNMENT")
    {
    }

    internal void SetReferences(List<long> itemIds)
    {
        _itemIds = itemIds;
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Clearing first makes a repeated resolve rebuild the list instead of appending to it, and
        // the same list object is kept. Ids missing from the map are dropped, an id listed twice
        // gives two entries, and order follows the id list. For example, ids 5, 9, 5 with 9
        // unknown yield the entity for 5 twice.
        Items.Clear();
        foreach (var itemId in _itemIds)
        {
            if (entityMap.TryGetValue(itemId, out var item))
            {
                Items.Add(item);
            }
        }
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' APPLIED_GROUP_ASSIGNMENT '{Name}' - {Description} ({Items.Count} items)";
    }
}

/// <summary>
/// Represents an APPROVAL entity that tracks approval levels and dates
/// </summary>
internal class Approval : StepEntity
{
    internal string Level { get; set; } = "";
    internal ApprovalStatus? Status { get; set; }
    private int _statusId;

    internal Approval(long id) : base(id, "APPROVAL")
    {
    }

    internal void SetReferences(int statusId)
    {
        _statusId = statusId;
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        if (entityMap.TryGetValue(_statusId, out var status) && status is ApprovalStatus approvalStatus)
        {
            Status = approvalStatus;
        }
    }

    internal override string ToDisplayString()
    {
        // Status is set only after a successful resolve to an ApprovalStatus; until then the
        // display shows the placeholder.
        return $"APPROVAL '{Level}' - {Status?.Name ?? "Unknown Status"}";
    }
}

/// <summary>
/// Represents an APPROVAL_DATE_TIME entity that links a date/time to an approval
/// </summary>
internal class ApprovalDateTime : StepEntity
{
    internal DateAndTime? DateTime { get; set; }
    internal Approval? DatedApproval { get; set; }
    private int _dateTimeId;
    private int _datedApprovalId;

    internal ApprovalDateTime(long id) : base(id, "APPROVAL_DATE_TIME")
    {
    }

    internal void SetReferences(int dateTimeId, int datedApprovalId)
    {
        _dateTimeId = dateTimeId;
        _datedApprovalId = datedApprovalId;
    }

    /// <summary>
    /// The two links are resolved independently, so one can be set while the other stays null.
    /// </summary>
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        if (entityMap.TryGetValue(_dateTimeId, out var dt) && dt is DateAndTime dateTimeEntity)
        {
            DateTime = dateTimeEntity;
        }

        if (entityMap.TryGetValue(_datedApprovalId, out var app) && app is Approval approval)
        {
            DatedApproval = approval;
        }
    }

    internal override string ToDisplayString()
    {
        // Reads the resolved approval's Level, and prints Unknown before resolving or when the
        // approval id missed.
        return $"APPROVAL_DATE_TIME for {DatedApproval?.Level ?? "Unknown"}";
    }
}

/// <summary>
/// Represents an APPROVAL_PERSON_ORGANIZATION entity that links a person/organization to an approval with a role
/// </summary>
internal class ApprovalPersonOrganization : StepEntity
{
    internal PersonAndOrganization? PersonOrganization { get; set; }
    internal Approval? AuthorizedApproval { get; set; }
    internal ApprovalRole? Role { get; set; }

    private int _personOrganizationId;
    private int _authorizedApprovalId;
    private int _roleId;

    internal ApprovalPersonOrganization(long id) : base(id, "APPROVAL_PERSON_ORGANIZATION")
    {
    }

    internal void SetReferences(int personOrganizationId, int authorizedApprovalId, int roleId)
    {
        _personOrganizationId = personOrganizationId;
        _authorizedApprovalId = authorizedApprovalId;
        _roleId = roleId;
    }

    /// <summary>
    /// Three independent lookups, each with its own type check. A role id that points at a non-role
    /// entity leaves Role unset, and the display then falls back to Unknown Role.
    /// </summary>
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        if (entityMap.TryGetValue(_personOrganizationId, out var po) && po is PersonAndOrganization personOrg)
        {
            PersonOrganization = personOrg;
        }

        if (entityMap.TryGetValue(_authorizedApprovalId, out var app) && app is Approval approval)
        {
            AuthorizedApproval = approval;
        }

        if (entityMap.TryGetValue(_roleId, out var role) && role is ApprovalRole approvalRole)
        {
            Role = approvalRole;
        }
    }

    internal override string ToDisplayString()
    {
        return $"APPROVAL_PERSON_ORGANIZATION - {Role?.Name ?? "Unknown Role"}";
    }
}

/// <summary>
/// Represents an APPROVAL_ROLE entity that defines roles for approvals (e.g., 'approver', 'designer')
/// </summary>
internal class ApprovalRole : StepEntity
{
    internal ApprovalRole(long id) : base(id, "APPROVAL_ROLE")
    {
    }

    /// <summary>
    /// The role's only data is the Name from the base entity, so there is nothing to link.
    /// </summary>
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // No references to resolve for simple approval role
    }

    internal override string ToDisplayString()
    {
        return $"APPROVAL_ROLE '{Id}' '{Name}'";
    }
}
