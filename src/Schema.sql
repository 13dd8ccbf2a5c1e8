CREATE TABLE IXS_CachedAction (
    CachedActionGuid uniqueidentifier NOT NULL PRIMARY KEY,
    RunId uniqueidentifier NULL,
    ActionTypeId uniqueidentifier NULL,
    JobId uniqueidentifier NULL,
    UserId uniqueidentifier NULL,
    ProjectTypeId uniqueidentifier NULL,
    StatusId int NOT NULL
)
GO
CREATE TABLE IXS_CachedActionAttribute (
    CachedActionGuid uniqueidentifier NOT NULL,
    AttributeId uniqueidentifier NOT NULL,
    AttributeValue nvarchar(max) NULL
)
GO
CREATE TYPE IXS_OptionSetTableType AS TABLE (
    [Key] nvarchar(255) NULL,
    Value int NULL,
    Description nvarchar(1000) NULL
)
GO
CREATE TABLE IXS_OptionSetCache (
    OptionSetName nvarchar(255) NOT NULL,
    [Key] nvarchar(255) NULL,
    Value int NULL,
    Description nvarchar(1000) NULL
)
GO
CREATE PROCEDURE spGetCacheAction
AS
BEGIN
    SET NOCOUNT ON
    SELECT CachedActionGuid, RunId, ActionTypeId, JobId, UserId, ProjectTypeId
    FROM IXS_CachedAction WHERE StatusId = 0
    UPDATE IXS_CachedAction SET StatusId = 1 WHERE StatusId = 0
END
GO
CREATE PROCEDURE spGetCacheActionAttributes
    @CacheActionGuid uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON
    SELECT AttributeId, AttributeValue
    FROM IXS_CachedActionAttribute WHERE CachedActionGuid = @CacheActionGuid
END
GO
CREATE PROCEDURE spIXS_CacheOptionSet
    @OptionSetName nvarchar(255),
    @OptionSetData IXS_OptionSetTableType READONLY
AS
BEGIN
    SET NOCOUNT ON
    DELETE FROM IXS_OptionSetCache WHERE OptionSetName = @OptionSetName
    INSERT INTO IXS_OptionSetCache (OptionSetName, [Key], Value, Description)
    SELECT @OptionSetName, [Key], Value, Description FROM @OptionSetData
END
GO
