/*
 * Maps the two profile tables onto Entity Framework ObjectContext types. The assembly attributes
 * declare a one-to-many link from Users to UserSidSettings, which both navigation properties
 * resolve through the relationship manager. Every scalar setter reports the change before and
 * after it assigns, so the context's change tracking sees each edit and SaveChanges writes it.
 */
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using CymeVelLocalDBManagement;

[assembly: EdmSchema]
[assembly: EdmRelationship("ProfilesModel", "UsersUserSidSettings", "Users", RelationshipMultiplicity.One,
  typeof(Users), "UserSidSettings", RelationshipMultiplicity.Many, typeof(UserSidSettings))]

namespace CymeVelLocalDBManagement
{
  public class ProfilesEntities : ObjectContext
  {
    private ObjectSet<Users> users;
    private ObjectSet<UserSidSettings> userSidSettings;

    /// <summary>
    /// "ProfilesEntities" names the entity container, which must match the one in the model
    /// resources.
    /// </summary>
    public ProfilesEntities(string connectionString)
      : base(connectionString, "ProfilesEntities")
    {
      // Lets navigation properties such as UserSidSettings.Users load their rows on first access
      // instead of staying empty.
      ContextOptions.LazyLoadingEnabled = true;
    }

    public ObjectSet<Users> Users
    {
      // Each set is created on first read and cached for the life of the context.
      get { return users ?? (users = CreateObjectSet<Users>("Users")); }
    }

    public ObjectSet<UserSidSettings> UserSidSettings
    {
      get { return userSidSettings ?? (userSidSettings = CreateObjectSet<UserSidSettings>("UserSidSettings")); }
    }

    /// <summary>
    /// Only queues the entity; nothing reaches the file until SaveChanges.
    /// </summary>
    public void AddToUsers(Users user)
    {
      AddObject("Users", user);
    }

    public void AddToUserSidSettings(UserSidSettings settings)
    {
      AddObject("UserSidSettings", settings);
    }
  }

  [EdmEntityType(NamespaceName = "ProfilesModel", Name = "Users")]
  public class Users : EntityObject
  {
    private string login;
    private string password;
    private int passwordType;
    private bool autoLogService;

    /// <summary>
    /// Login is the entity key, matching the primary key of the Users table.
    /// </summary>
    [EdmScalarProperty(EntityKeyProperty = true, IsNullable = false)]
    public string Login
    {
      get { return login; }
      set { ReportPropertyChanging("Login"); login = value; ReportPropertyChanged("Login"); }
    }

    /// <summary>
    /// The tests expect this column not to hold the plain password text.
    /// </summary>
    [EdmScalarProperty(IsNullable = false)]
    public string Password
    {
      get { return password; }
      set { ReportPropertyChanging("Password"); password = value; ReportPropertyChanged("Password"); }
    }

    [EdmScalarProperty(IsNullable = false)]
    public int PasswordType
    {
      get { return passwordType; }
      set { ReportPropertyChanging("PasswordType"); passwordType = value; ReportPropertyChanged("PasswordType"); }
    }

    [EdmScalarProperty(IsNullable = false)]
    public bool AutoLogService
    {
      get { return autoLogService; }
      set { ReportPropertyChanging("AutoLogService"); autoLogService = value; ReportPropertyChanged("AutoLogService"); }
    }

    [EdmRelationshipNavigationProperty("ProfilesModel", "UsersUserSidSettings", "UserSidSettings")]
    public EntityCollection<UserSidSettings> UserSidSettings
    {
      get
      {
        // The relationship name is qualified by the model namespace and the last argument names
        // the target role; both must match the assembly-level EdmRelationship.
        return ((IEntityWithRelationships)this).RelationshipManager
          .GetRelatedCollection<UserSidSettings>("ProfilesModel.UsersUserSidSettings", "UserSidSettings");
      }
    }
  }

  [EdmEntityType(NamespaceName = "ProfilesModel", Name = "UserSidSettings")]
  public class UserSidSettings : EntityObject
  {
    private long id;
    private string sid;
    private bool autoLogGui;

    /// <summary>
    /// The column is declared AUTOINCREMENT, so the database assigns it on insert.
    /// </summary>
    [EdmScalarProperty(EntityKeyProperty = true, IsNullable = false)]
    public long Id
    {
      get { return id; }
      set { ReportPropertyChanging("Id"); id = value; ReportPropertyChanged("Id"); }
    }

    [EdmScalarProperty(IsNullable = false)]
    public string Sid
    {
      get { return sid; }
      set { ReportPropertyChanging("Sid"); sid = value; ReportPropertyChanged("Sid"); }
    }

    [EdmScalarProperty(IsNullable = false)]
    public bool AutoLogGui
    {
      get { return autoLogGui; }
      set { ReportPropertyChanging("AutoLogGui"); autoLogGui = value; ReportPropertyChanged("AutoLogGui"); }
    }

    [EdmRelationshipNavigationProperty("ProfilesModel", "UsersUserSidSettings", "Users")]
    public Users Users
    {
      // Reads through UsersReference, so with lazy loading on it fetches the owning Users row when
      // that row is not yet loaded.
      get { return UsersReference.Value; }
      set { UsersReference.Value = value; }
    }

    public EntityReference<Users> UsersReference
    {
      get
      {
        return ((IEntityWithRelationships)this).RelationshipManager
          .GetRelatedReference<Users>("ProfilesModel.UsersUserSidSettings", "Users");
      }
    }
  }
}
