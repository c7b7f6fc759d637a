/*
 * Declares this namespace's enumerations, with no behavior: element kinds, authentication states,
 * thumbnail sizes, owner kinds, plan types, purchase states and version levels.
 */
namespace Teltazo.DorviriaAPI
{
    public enum DorviRiaElementType { PartStudio, Assembly, Blob, Application };
    public enum DorviriaOAuthStatus { Authenticated, Error, Initialized, IsAuthenticating }

    public enum DorviriaThumbnailImageSize { S300x300, S300x170, S600x340, S70x40 }

    public enum DorviRiaOwnerType {user, company, team }
    public enum DorviRiaUserPlanType { RECURRING, CONSUMABLE, ONETIME, ERROR}
    /// <summary>
    /// ERROR is declared last, so adding members before it shifts its implicit integer value.
    /// </summary>
    public enum DorviRiaUserPurchaseState { DELETED, CANCELED, UNPAID, PASTDUE, TRIALING, ACTIVE, CONSUMED, ERROR }
    public enum WorkspaceVersionMicroversion { WORKSPACE, VERSION, MICROVERSION }
}
