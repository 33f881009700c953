/// <summary>The column ESUserRepo.GetOne(info, type) looks a user up by; any other value means the login.</summary>
public enum CESEnum_UserFilterType
{
    userName = 1,
    mobilePhone = 2,
    email = 3,
    openId = 4,
}
