-- 008_SonyNorraroBootstrap
CREATE TABLE `tblBootstrap` (
  `strKey` VARCHAR(255) NOT NULL PRIMARY KEY,
  `strValue` TEXT NULL
);

-- 011_Source
CREATE TABLE `tblApplicationInstance` (
  `intApplicationInstanceId` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `strName` VARCHAR(255) NULL,
  `strLanguageID` VARCHAR(255) NULL,
  `strSpotifyRegionID` VARCHAR(255) NULL,
  `blnActive` TINYINT(1) NOT NULL DEFAULT 0,
  `strGACountryName` VARCHAR(255) NULL,
  `blnFallbackApplication` TINYINT(1) NOT NULL DEFAULT 0,
  `blnGlobalPush` TINYINT(1) NOT NULL DEFAULT 0,
  `blnWorkout` TINYINT(1) NOT NULL DEFAULT 0,
  `blnIncludeOtherPlaylists` TINYINT(1) NOT NULL DEFAULT 0,
  `strDefaultService` VARCHAR(255) NULL,
  `strServiceList` VARCHAR(255) NULL
);

CREATE TABLE `tblCarouselImage` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `ApplicationId` INT NOT NULL DEFAULT 0,
  `Title` VARCHAR(255) NULL,
  `Uri` VARCHAR(255) NULL,
  `Order` INT NOT NULL DEFAULT 0,
  `ServiceType` INT NOT NULL DEFAULT 0,
  `Active` TINYINT(1) NOT NULL DEFAULT 0,
  `OriginalImageUrl` VARCHAR(255) NULL,
  `MediumImageUrl` VARCHAR(255) NULL,
  `SmallImageUrl` VARCHAR(255) NULL,
  `DynamicLink` TEXT NULL
);

CREATE TABLE `tblSpotifyNewMusicFridayPlaylist` (
  `PlaylistId` VARCHAR(255) NOT NULL PRIMARY KEY,
  `Market` VARCHAR(255) NULL
);

CREATE TABLE `tblSpotifyNewMusicFridayPlaylistTrack` (
  `PlaylistId` VARCHAR(255) NULL,
  `TrackId` VARCHAR(255) NULL,
  `PlaylistIndex` INT NULL,
  `Date` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `Added` DATETIME NULL
);

CREATE TABLE `tblBlacklistArtist` (
  `intId` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `strName` VARCHAR(255) NULL,
  `intApplicationId` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblPlaylistCategoryIcon` (
  `ID` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Name` VARCHAR(255) NULL,
  `SVGMarkup` MEDIUMTEXT NULL
);

CREATE TABLE `tblPlaylistCategory` (
  `ID` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Name` VARCHAR(255) NULL,
  `Description` TEXT NULL,
  `Icon` VARCHAR(255) NULL,
  `ApplicationId` INT NOT NULL DEFAULT 0,
  `Active` TINYINT(1) NOT NULL DEFAULT 0,
  `Order` INT NOT NULL DEFAULT 0,
  `PredefinedIconName` VARCHAR(255) NULL,
  `PlaylistCategoryIconId` INT NULL
);

CREATE TABLE `tblPlaylistTheme` (
  `intId` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `strName` VARCHAR(255) NULL,
  `blnActive` TINYINT(1) NOT NULL DEFAULT 0,
  `intApplicationId` INT NOT NULL DEFAULT 0,
  `strDescription` TEXT NULL,
  `strBackgroundColor` VARCHAR(255) NULL,
  `strHeaderBackgroundColor` VARCHAR(255) NULL,
  `strHeaderImageFilename` VARCHAR(255) NULL
);

CREATE TABLE `tblDeezerNewRelease` (
  `intID` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `strTrackID` VARCHAR(255) NULL,
  `strAlbumID` VARCHAR(255) NULL,
  `strArtistName` VARCHAR(255) NULL,
  `strArtistId` VARCHAR(255) NULL,
  `intApplicationId` INT NOT NULL DEFAULT 0,
  `strAlbumName` VARCHAR(255) NULL,
  `strTrackName` VARCHAR(255) NULL,
  `intReleaseType` INT NOT NULL DEFAULT 0,
  `strImageFilename` VARCHAR(255) NULL,
  `dblEnergy` DOUBLE NULL,
  `dblHotness` DOUBLE NULL,
  `dblDanceability` DOUBLE NULL,
  `dblTempo` DOUBLE NULL
);

CREATE TABLE `tblEditorialPlaylistImportUser` (
  `intId` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `strSpotifyUserName` VARCHAR(255) NULL,
  `intApplicationId` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblEditorialPlaylist` (
  `intId` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `intApplicationInstanceId` INT NOT NULL DEFAULT 0,
  `strName` VARCHAR(255) NULL,
  `strSpotifyUri` VARCHAR(255) NULL,
  `intPriority` INT NOT NULL DEFAULT 0,
  `strImageFileName` VARCHAR(255) NULL,
  `blnActive` TINYINT(1) NOT NULL DEFAULT 0,
  `strCountryCode` VARCHAR(255) NULL,
  `blnThemeActive` TINYINT(1) NOT NULL DEFAULT 0,
  `blnSonyCreated` TINYINT(1) NOT NULL DEFAULT 0,
  `strDescription` TEXT NULL,
  `strBackgroundColor` VARCHAR(255) NULL,
  `strHeaderBackgroundColor` VARCHAR(255) NULL,
  `strHeaderImageUrl` VARCHAR(255) NULL,
  `intPriorityLevel` INT NOT NULL DEFAULT 0,
  `strSpotifyImageFileName` VARCHAR(255) NULL,
  `strAccentColor` VARCHAR(255) NULL,
  `strTextColor` VARCHAR(255) NULL,
  `strSpotifyDescription` TEXT NULL,
  `strDisplayName` VARCHAR(255) NULL,
  `intBuzzCategoryId` INT NULL,
  `strOwnerUsername` VARCHAR(255) NULL
);

CREATE TABLE `tblGenre` (
  `intID` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `intApplicationInstanceID` INT NOT NULL DEFAULT 0,
  `strName` VARCHAR(255) NULL,
  `strLastFmTag` VARCHAR(255) NULL,
  `blnActive` TINYINT(1) NOT NULL DEFAULT 0,
  `intCategoryID` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblGenreCategory` (
  `intID` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `strName` VARCHAR(255) NULL
);

CREATE TABLE `tblGenreGlobalization` (
  `intID` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `intGenreID` INT NOT NULL DEFAULT 0,
  `strLanguageCode` VARCHAR(255) NULL,
  `strName` VARCHAR(255) NULL
);

CREATE TABLE `tblSpotifyTrackPopularityLog` (
  `strSpotifyUri` VARCHAR(255) NULL,
  `datDay` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `intPopularity` INT NOT NULL DEFAULT 0
);

CREATE TABLE `EditorialPlaylistNew` (
  `ID` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `ApplicationID` INT NOT NULL DEFAULT 0,
  `DisplayName` VARCHAR(255) NULL,
  `SpotifyPriorityLevel` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblSpotifyPersonalizedPlaylist` (
  `PlaylistId` VARCHAR(255) NOT NULL PRIMARY KEY
);

CREATE TABLE `tblSpotifyPersonalizedPlaylistHistory` (
  `PlaylistId` VARCHAR(255) NULL,
  `StatusChange` INT NOT NULL DEFAULT 0,
  `Timestamp` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE `tblNewReleaseAlbum` (
  `intID` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `strSpotifyUri` VARCHAR(255) NULL,
  `strSpotifyTrackUri` VARCHAR(255) NULL,
  `strArtistName` VARCHAR(255) NULL,
  `intApplicationId` INT NOT NULL DEFAULT 0,
  `strAlbumName` VARCHAR(255) NULL,
  `strTrackName` VARCHAR(255) NULL,
  `strTerritoryCodes` TEXT NULL,
  `intReleaseType` INT NOT NULL DEFAULT 0,
  `strImageFilename` VARCHAR(255) NULL,
  `dblEnergy` DOUBLE NULL,
  `dblHotness` DOUBLE NULL,
  `dblDanceability` DOUBLE NULL,
  `dblTempo` DOUBLE NULL,
  `strArtistUri` VARCHAR(255) NULL,
  `intIndex` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblStarredContent` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `UserId` VARCHAR(255) NULL,
  `Uri` VARCHAR(255) NULL
);

CREATE TABLE `tblSeason` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Name` VARCHAR(255) NULL,
  `ApplicationId` INT NOT NULL DEFAULT 0,
  `SpotifyUri` VARCHAR(255) NULL,
  `Label` VARCHAR(255) NULL,
  `Description` TEXT NULL,
  `ThemeActive` TINYINT(1) NOT NULL DEFAULT 0,
  `HeaderBackgroundColor` VARCHAR(255) NULL,
  `BackgroundColor` VARCHAR(255) NULL,
  `TextColor` VARCHAR(255) NULL,
  `AccentColor` VARCHAR(255) NULL,
  `AccentColorPlaylist` VARCHAR(255) NULL,
  `AccentColorPlaylists` VARCHAR(255) NULL,
  `AccentColorReleases` VARCHAR(255) NULL,
  `HeaderBackgroundImage` VARCHAR(255) NULL,
  `HeaderStartBackgroundImage` VARCHAR(255) NULL,
  `HeaderPlaylistsBackgroundImage` VARCHAR(255) NULL,
  `HeaderReleasesBackgroundImage` VARCHAR(255) NULL,
  `HeaderPlaylistBackgroundImage` VARCHAR(255) NULL
);

CREATE TABLE `DeezerPlaylist` (
  `DeezerId` BIGINT NOT NULL PRIMARY KEY,
  `Title` VARCHAR(255) NULL,
  `Description` TEXT NULL,
  `Rating` INT NOT NULL DEFAULT 0,
  `Link` VARCHAR(255) NULL,
  `Picture` VARCHAR(255) NULL,
  `CreatorId` BIGINT NOT NULL DEFAULT 0,
  `CreatorName` VARCHAR(255) NULL,
  `Duration` INT NOT NULL DEFAULT 0,
  `TrackCount` INT NOT NULL DEFAULT 0
);

CREATE TABLE `BuzzCategory` (
  `ID` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Name` VARCHAR(255) NULL
);

CREATE TABLE `BuzzGroup` (
  `ID` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Name` VARCHAR(255) NULL,
  `CategoryID` INT NOT NULL DEFAULT 0
);

CREATE TABLE `BuzzGroupUser` (
  `GroupId` INT NOT NULL,
  `UserId` INT NOT NULL,
  PRIMARY KEY (`UserId`, `GroupId`)
);

CREATE TABLE `BuzzUser` (
  `ID` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Username` VARCHAR(255) NULL,
  `DisplayName` VARCHAR(255) NULL,
  `CategoryID` INT NULL,
  `ServiceType` INT NOT NULL DEFAULT 0,
  `MusicServiceId` INT NOT NULL DEFAULT 0,
  `CountryCode` VARCHAR(255) NULL,
  `ImportPlaylists` TINYINT(1) NOT NULL DEFAULT 0,
  `Subscribers` INT NULL,
  `PlaylistSubscribers` BIGINT NULL,
  `Image` VARCHAR(255) NULL,
  `Error` TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE `tblSpotifyUserCountry` (
  `intId` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `strUserName` VARCHAR(255) NULL,
  `strCountryCode` VARCHAR(255) NULL
);

CREATE TABLE `tblSpotifyLinkedTracks` (
  `strTrackUri` VARCHAR(255) NULL,
  `strLinkedTrackUri` VARCHAR(255) NULL,
  `strRegion` VARCHAR(255) NULL,
  `datTimestamp` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE `tblSpotifyPlaylist` (
  `PlaylistId` VARCHAR(255) NOT NULL PRIMARY KEY,
  `PlaylistUri` VARCHAR(255) NULL,
  `Name` VARCHAR(255) NULL,
  `Description` TEXT NULL,
  `Image` VARCHAR(255) NULL,
  `User` VARCHAR(255) NULL,
  `CountryCode` VARCHAR(255) NULL,
  `Duration` BIGINT NOT NULL DEFAULT 0,
  `TrackCount` INT NOT NULL DEFAULT 0,
  `Followers` INT NOT NULL DEFAULT 0,
  `BuzzCategoryId` INT NULL,
  `Public` TINYINT(1) NOT NULL DEFAULT 0,
  `Removed` TINYINT(1) NOT NULL DEFAULT 0,
  `UpdateDate` DATETIME NULL,
  `TrackLatestAdded` DATETIME NULL
);

CREATE TABLE `tblServiceAccount` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `ServiceType` INT NOT NULL DEFAULT 0,
  `MusicServiceId` INT NOT NULL DEFAULT 0,
  `DisplayName` VARCHAR(255) NULL,
  `UserIdentifier` VARCHAR(255) NULL,
  `AccessToken` TEXT NULL,
  `AccessTokenExpiry` INT NULL,
  `RefreshToken` TEXT NULL,
  `UpdatedDate` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `ApplicationId` INT NOT NULL DEFAULT 0,
  `ChannelName` VARCHAR(255) NULL
);

-- 016_SonyNorraroGlobalization
CREATE TABLE `tblGlobalization` (
  `strKey` VARCHAR(255) NOT NULL,
  `strCulture` VARCHAR(255) NOT NULL,
  `strValue` TEXT NULL,
  PRIMARY KEY (`strKey`, `strCulture`)
);

CREATE TABLE `tblGlobalizationKeys` (
  `intId` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `strKey` VARCHAR(255) NULL
);

CREATE TABLE `tblGlobalizationValues` (
  `intGlobalizationKeyId` INT NOT NULL,
  `strCulture` VARCHAR(255) NOT NULL,
  `strValue` TEXT NULL,
  PRIMARY KEY (`intGlobalizationKeyId`, `strCulture`)
);

CREATE TABLE `tblMarketGlobalizationKey` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Key` VARCHAR(255) NULL,
  `Context` VARCHAR(255) NULL,
  `ApiConsumerId` INT NOT NULL DEFAULT 0,
  `Description` TEXT NULL,
  `DefaultValue` TEXT NULL
);

CREATE TABLE `tblMarketGlobalizationValue` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Key` VARCHAR(255) NULL,
  `Context` VARCHAR(255) NULL,
  `ApiConsumerId` INT NOT NULL DEFAULT 0,
  `ApplicationId` INT NOT NULL DEFAULT 0,
  `Value` TEXT NULL
);

-- 017_SonyNorraroMusicServices
CREATE TABLE `tblMusicService` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Name` VARCHAR(255) NULL
);

-- 004_Classes
CREATE TABLE `tblApiConsumer` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Name` VARCHAR(255) NULL
);

-- 007_Applications
CREATE TABLE `tblMarketRegion` (
  `ApplicationInstanceId` INT NOT NULL DEFAULT 0,
  `Region` VARCHAR(255) NULL
);

-- 010_ProjectsNorraroContentManagement
CREATE TABLE `tblContentPage` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `PageType` VARCHAR(255) NULL,
  `PageKey` VARCHAR(255) NULL,
  `PageName` VARCHAR(255) NULL,
  `ApplicationId` INT NOT NULL DEFAULT 0,
  `Service` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblContentBlock` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `ApplicationId` INT NOT NULL DEFAULT 0,
  `BlockType` VARCHAR(255) NULL,
  `Heading` VARCHAR(255) NULL,
  `Subheading` VARCHAR(255) NULL,
  `Description` TEXT NULL,
  `DynamicContent` MEDIUMTEXT NULL
);

CREATE TABLE `tblContentPageBlockConnection` (
  `PageId` INT NOT NULL DEFAULT 0,
  `BlockId` INT NOT NULL DEFAULT 0,
  `Order` INT NOT NULL DEFAULT 0
);

-- 024_Artists
CREATE TABLE `tblSpotifyArtist` (
  `ArtistId` VARCHAR(255) NOT NULL PRIMARY KEY,
  `Name` VARCHAR(255) NULL
);

CREATE TABLE `tblSpotifyArtistFollowers` (
  `ArtistId` VARCHAR(255) NOT NULL PRIMARY KEY,
  `Followers` INT NOT NULL DEFAULT 0
);

-- 009_Buzz
CREATE TABLE `BuzzUserTag` (
  `BuzzUserId` INT NOT NULL DEFAULT 0,
  `Tag` VARCHAR(255) NULL
);

-- 015_SonyNorraroErrorLogging
CREATE TABLE `elmah_error` (
    `ErrorId` CHAR(36) NOT NULL,
    `Application` VARCHAR(60) NOT NULL,
    `Host` VARCHAR(50) NOT NULL,
    `Type` VARCHAR(100) NOT NULL,
    `Source` VARCHAR(60) NOT NULL,
    `Message` VARCHAR(500) NOT NULL,
    `User` VARCHAR(50) NOT NULL,
    `StatusCode` INT NOT NULL,
    `TimeUtc` DATETIME NOT NULL,
    `Sequence` INT NOT NULL AUTO_INCREMENT,
    `AllXml` MEDIUMTEXT NOT NULL,
    PRIMARY KEY (`ErrorId`),
    UNIQUE KEY `IX_elmah_error_Sequence` (`Sequence`),
    KEY `IX_elmah_error_App_Time_Seq` (`Application`, `TimeUtc`, `Sequence`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
