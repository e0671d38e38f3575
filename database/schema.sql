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
  `strOwnerUsername` VARCHAR(255) NULL,
  `intPlaylistThemeId` INT NULL,
  `blnRemoved` TINYINT(1) NOT NULL DEFAULT 0,
  `intSubscribers` INT NOT NULL DEFAULT 0,
  `intPrevSubscribers` INT NOT NULL DEFAULT 0,
  `datLastUpdated` DATETIME NULL,
  `blnImageOverride` TINYINT(1) NOT NULL DEFAULT 0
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
  `strName` VARCHAR(255) NULL,
  `intApplicationID` INT NOT NULL DEFAULT 1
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
  `SpotifyPriorityLevel` INT NOT NULL DEFAULT 0,
  `Removed` TINYINT(1) NOT NULL DEFAULT 0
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
  `Error` TINYINT(1) NOT NULL DEFAULT 0,
  FULLTEXT (`DisplayName`, `Username`)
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
  `TrackLatestAdded` DATETIME NULL,
  `SaveTracklist` TINYINT(1) NOT NULL DEFAULT 0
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

-- 001_MusicMatchCore
CREATE TABLE `tblSetting` (
  `intApplicationInstanceID` INT NOT NULL DEFAULT 0,
  `strKey` VARCHAR(255) NOT NULL,
  `strValue` TEXT NULL,
  PRIMARY KEY (`intApplicationInstanceID`, `strKey`)
);

CREATE TABLE `tblSpotifyRegion` (
  `strRegion` VARCHAR(255) NOT NULL PRIMARY KEY
);

CREATE TABLE `tblSpotifyAnalyticsSonyTracks` (
  `ISRC` VARCHAR(255) NOT NULL,
  `Region` VARCHAR(255) NOT NULL,
  PRIMARY KEY (`ISRC`, `Region`)
);

CREATE TABLE `tblSonyUPCRegion` (
  `UPC` VARCHAR(255) NOT NULL,
  `Region` VARCHAR(255) NOT NULL,
  `MusicServiceId` INT NOT NULL DEFAULT 0,
  `ReleaseTypeId` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`UPC`, `Region`, `MusicServiceId`, `ReleaseTypeId`)
);

CREATE TABLE `tblSonyISRCOverride` (
  `ISRC` VARCHAR(255) NOT NULL,
  `CountryCode` VARCHAR(255) NOT NULL,
  `IsSony` TINYINT(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`ISRC`, `CountryCode`)
);

CREATE TABLE `tblSonyRelease` (
  `ISRC` VARCHAR(255) NOT NULL,
  `Region` VARCHAR(255) NOT NULL,
  PRIMARY KEY (`ISRC`, `Region`)
);

CREATE TABLE `tblISRCRegion` (
  `isrcCountryCode` VARCHAR(255) NOT NULL PRIMARY KEY,
  `realCountryCode` VARCHAR(255) NULL
);

CREATE TABLE `tblFacebookUser` (
  `intFacebookUserID` BIGINT NOT NULL PRIMARY KEY,
  `strEmail` VARCHAR(255) NULL,
  `strName` VARCHAR(255) NULL,
  `strJSON` MEDIUMTEXT NULL,
  `intApplicationInstanceID` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblBuzzImportUser` (
  `intID` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `strCompanyName` VARCHAR(255) NULL,
  `intApplicationID` INT NOT NULL DEFAULT 0,
  `strSpotifyUserName` VARCHAR(255) NULL
);

CREATE TABLE `tblBuzzImportUserPlaylists` (
  `intBuzzImportUserID` INT NOT NULL,
  `intEditorialPlaylistID` INT NOT NULL,
  PRIMARY KEY (`intBuzzImportUserID`, `intEditorialPlaylistID`)
);

CREATE TABLE `tblBuzzArtist` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `ArtistName` VARCHAR(255) NULL,
  `ArtistId` VARCHAR(255) NULL,
  `ProfileName` VARCHAR(255) NULL,
  `Followers` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblSpotifyArtistFollowerLog` (
  `ArtistId` VARCHAR(255) NOT NULL,
  `Date` DATETIME NOT NULL,
  `Followers` INT NOT NULL DEFAULT 0,
  `Timestamp` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (`ArtistId`, `Date`)
);

CREATE TABLE `tblSpotifyUserFollowerLog` (
  `UserId` VARCHAR(255) NOT NULL,
  `Date` DATETIME NOT NULL,
  `Followers` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`UserId`, `Date`)
);

CREATE TABLE `tblPlaylistCategoryPlaylist` (
  `categoryId` INT NOT NULL,
  `playlistId` INT NOT NULL,
  PRIMARY KEY (`categoryId`, `playlistId`)
);

CREATE TABLE `tblEditorialPlaylistGenre` (
  `intPlaylistID` INT NOT NULL,
  `strGenreName` VARCHAR(255) NOT NULL,
  `intScore` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblPromotedTrack` (
  `intId` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `intApplicationID` INT NOT NULL DEFAULT 0,
  `intOrder` INT NOT NULL DEFAULT 0,
  `strSpotifyUri` VARCHAR(255) NULL,
  `strArtistName` VARCHAR(255) NULL,
  `strTrackName` VARCHAR(255) NULL,
  `strTerritoryCodes` TEXT NULL,
  `dblDanceability` DOUBLE NULL,
  `dblEnergy` DOUBLE NULL,
  `dblHotness` DOUBLE NULL,
  `dblLoudness` DOUBLE NULL,
  `intMode` INT NULL,
  `dblTempo` DOUBLE NULL,
  `dblArtistFamiliarity` DOUBLE NULL,
  `dblArtistHotness` DOUBLE NULL,
  `intFetchCodeVersion` INT NULL,
  `datFetchDate` DATETIME NULL,
  `strSongTypes` VARCHAR(255) NULL,
  `intServiceType` INT NOT NULL DEFAULT 0,
  `intDeezerId` BIGINT NULL,
  `intDuration` INT NULL
);

CREATE TABLE `tblPromotedTrackTag` (
  `intPromotedTrackId` INT NOT NULL,
  `strTag` VARCHAR(255) NULL,
  `intScore` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblSpotifyWeeklyTopAlbum` (
  `ID` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Date` DATETIME NOT NULL,
  `Country` VARCHAR(255) NULL,
  `AlbumName` VARCHAR(255) NULL,
  `AlbumArtist` VARCHAR(255) NULL,
  `Licensor` VARCHAR(255) NULL,
  `Rank` INT NOT NULL DEFAULT 0,
  `Movement` INT NULL
);

CREATE TABLE `tblSpotifyWeeklyTopArtist` (
  `ID` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Date` DATETIME NOT NULL,
  `Country` VARCHAR(255) NULL,
  `MainArtists` VARCHAR(255) NULL,
  `Rank` INT NOT NULL DEFAULT 0,
  `Movement` INT NULL
);

CREATE TABLE `tblSpotifyWeeklyTopPlaylist` (
  `ID` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Date` DATETIME NOT NULL,
  `Country` VARCHAR(255) NULL,
  `PlaylistName` VARCHAR(255) NULL,
  `PlaylistUri` VARCHAR(255) NULL,
  `Rank` INT NOT NULL DEFAULT 0,
  `Movement` INT NULL,
  `PlaylistId` VARCHAR(255) NULL
);

CREATE TABLE `tblSpotifyWeeklyTopTrack` (
  `ID` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Date` DATETIME NOT NULL,
  `Country` VARCHAR(255) NULL,
  `TrackName` VARCHAR(255) NULL,
  `MainArtists` VARCHAR(255) NULL,
  `Uri` VARCHAR(255) NULL,
  `Streams` INT NOT NULL DEFAULT 0,
  `Rank` INT NOT NULL DEFAULT 0,
  `Movement` INT NULL,
  `StreamIncrease` INT NULL,
  `StreamPercentageIncrease` DOUBLE NULL
);

CREATE TABLE `tblSpotifyPlaylistTrackTopListCombination` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `TimeSpanType` INT NOT NULL DEFAULT 0,
  `BuzzCategoryId` INT NULL,
  `CountryCode` VARCHAR(255) NULL,
  `TrackReleaseType` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblSpotifyPlaylistTrackTopList` (
  `ID` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `CombinationId` INT NOT NULL DEFAULT 0,
  `Isrc` VARCHAR(255) NULL,
  `CountInFilter` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblSpotifyPlaylistTrackToplistTotal` (
  `Isrc` VARCHAR(255) NOT NULL PRIMARY KEY,
  `TotalPlaylists` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblSpotifyPlaylistFollowerHistory` (
  `PlaylistId` VARCHAR(255) NOT NULL,
  `Date` DATETIME NOT NULL,
  `Followers` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`PlaylistId`, `Date`)
);

CREATE TABLE `tblSpotifyPlaylistFollowers` (
  `PlaylistUri` VARCHAR(255) NULL,
  `PlaylistId` VARCHAR(255) NOT NULL PRIMARY KEY,
  `Followers` INT NULL,
  `Followers1dayAgo` INT NULL,
  `Followers7daysAgo` INT NULL,
  `Followers14daysAgo` INT NULL,
  `Followers28daysAgo` INT NULL,
  `Followers56daysAgo` INT NULL,
  `UpdateDate` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

CREATE TABLE `tblSpotifyPlaylistLegacyUri` (
  `PlaylistId` VARCHAR(255) NOT NULL PRIMARY KEY,
  `PlaylistUri` VARCHAR(255) NULL
);

CREATE TABLE `tblSpotifyBrowseDate2` (
  `Date` DATETIME NOT NULL,
  `Market` VARCHAR(255) NOT NULL,
  `Timestamp` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (`Date`, `Market`)
);

CREATE TABLE `tblSpotifyBrowseCategoryName` (
  `Region` VARCHAR(255) NOT NULL,
  `CategoryId` VARCHAR(255) NOT NULL,
  `CategoryName` VARCHAR(255) NULL,
  PRIMARY KEY (`Region`, `CategoryId`)
);

CREATE TABLE `tblSpotifyBrowseFeaturedPlaylist2` (
  `Market` VARCHAR(255) NOT NULL,
  `Category` VARCHAR(255) NOT NULL,
  `Date` DATETIME NOT NULL,
  `Position` INT NOT NULL DEFAULT 0,
  `PlaylistId` VARCHAR(255) NULL,
  `PlaylistName` VARCHAR(255) NULL,
  `PlaylistUri` VARCHAR(255) NULL
);

CREATE TABLE `tblSpotifyBrowsePeakPosition2` (
  `PlaylistId` VARCHAR(255) NOT NULL,
  `Category` VARCHAR(255) NOT NULL,
  `Market` VARCHAR(255) NOT NULL,
  `PeakPosition` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`PlaylistId`, `Category`, `Market`)
);

CREATE TABLE `tblSpotifyAnalyticsAccountPlaylistStreamInfo` (
  `AccountId` INT NOT NULL DEFAULT 0,
  `PlaylistUri` VARCHAR(255) NOT NULL,
  `Market` VARCHAR(255) NOT NULL,
  `Date` DATETIME NOT NULL,
  `TotalStreams` INT NOT NULL DEFAULT 0,
  `DeviceDesktopStreams` INT NOT NULL DEFAULT 0,
  `DeviceTabletStreams` INT NOT NULL DEFAULT 0,
  `DeviceMobileStreams` INT NOT NULL DEFAULT 0,
  `OSAndroidStreams` INT NOT NULL DEFAULT 0,
  `OSiOSStreams` INT NOT NULL DEFAULT 0,
  `OSWindowsStreams` INT NOT NULL DEFAULT 0,
  `OSMacOSStreams` INT NOT NULL DEFAULT 0,
  `OSOtherStreams` INT NOT NULL DEFAULT 0,
  `UniqueUsers` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`AccountId`, `PlaylistUri`, `Market`, `Date`)
);

CREATE TABLE `tblSpotifyAvailableCharts` (
  `Market` VARCHAR(255) NOT NULL,
  `Date` DATETIME NOT NULL,
  `ListType` INT NOT NULL,
  `TimeWindow` INT NOT NULL,
  `Version` INT NOT NULL DEFAULT 0,
  `Timestamp` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (`Market`, `Date`, `ListType`, `TimeWindow`)
);

CREATE TABLE `tblSpotifyCharts` (
  `Id` VARCHAR(255) NULL,
  `Market` VARCHAR(255) NOT NULL,
  `Date` DATETIME NOT NULL,
  `Position` INT NOT NULL DEFAULT 0,
  `Lastday_Position` VARCHAR(255) NULL,
  `Link` VARCHAR(255) NULL,
  `Songname` VARCHAR(255) NULL,
  `Artistname` VARCHAR(255) NULL,
  `Position_change` VARCHAR(255) NULL,
  `Movement` VARCHAR(255) NULL,
  `Streams` INT NULL,
  `Days_on_chart` VARCHAR(255) NULL,
  `Rank_change` VARCHAR(255) NULL,
  `Top_1` VARCHAR(255) NULL,
  `Top_5` VARCHAR(255) NULL,
  `Top_10` VARCHAR(255) NULL,
  `Top_50` VARCHAR(255) NULL,
  `Top_100` VARCHAR(255) NULL,
  `Top_200` VARCHAR(255) NULL,
  `Spotify_Track_Id` VARCHAR(255) NULL,
  `Isrc` VARCHAR(255) NULL,
  `RegionalOrViral` INT NOT NULL DEFAULT 0,
  `DailyOrWeekly` INT NOT NULL DEFAULT 0,
  UNIQUE KEY (`Market`, `Date`, `RegionalOrViral`, `DailyOrWeekly`, `Position`)
);

CREATE TABLE `tblSpotifyAdStats` (
  `Name` VARCHAR(255) NULL,
  `Advertiser` VARCHAR(255) NULL,
  `Market` VARCHAR(255) NULL,
  `Platform` VARCHAR(255) NULL,
  `Type` VARCHAR(255) NULL,
  `Date` DATETIME NOT NULL,
  `Delivered` INT NOT NULL DEFAULT 0,
  `Clicks` INT NOT NULL DEFAULT 0,
  `ClickThroughRatePercentage` DOUBLE NOT NULL DEFAULT 0
);

-- 019_PlaylistContainer
CREATE TABLE `tblPlaylistContainer` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `PlaylistName` VARCHAR(255) NULL,
  `Market` VARCHAR(255) NULL
);

CREATE TABLE `tblPlaylistContainerPlaylist` (
  `PlaylistContainerId` INT NOT NULL,
  `MusicServiceId` INT NOT NULL,
  `PlaylistId` VARCHAR(255) NOT NULL,
  PRIMARY KEY (`PlaylistContainerId`, `MusicServiceId`, `PlaylistId`)
);

CREATE TABLE `tblPlaylistMarket` (
  `PlaylistId` VARCHAR(255) NOT NULL,
  `MusicServiceId` INT NOT NULL,
  `Market` VARCHAR(255) NULL,
  PRIMARY KEY (`PlaylistId`, `MusicServiceId`)
);

-- 021_SonyNorraroPlaylists

CREATE TABLE `tblPlaylistIgnoredPlaylist` (
  `PlaylistId` VARCHAR(255) NOT NULL,
  `MusicServiceId` INT NOT NULL,
  PRIMARY KEY (`PlaylistId`, `MusicServiceId`)
);

CREATE TABLE `tblSpotifyTrack2` (
  `TrackId` VARCHAR(255) NOT NULL PRIMARY KEY,
  `Name` VARCHAR(255) NULL,
  `Duration` INT NULL,
  `ISRC` VARCHAR(255) NULL,
  `Popularity` INT NULL,
  `Danceability` DOUBLE NULL,
  `Energy` DOUBLE NULL,
  `Key` INT NULL,
  `Loudness` DOUBLE NULL,
  `Mode` INT NULL,
  `Speechiness` DOUBLE NULL,
  `Acousticness` DOUBLE NULL,
  `Instrumentalness` DOUBLE NULL,
  `Liveness` DOUBLE NULL,
  `Valence` DOUBLE NULL,
  `Tempo` DOUBLE NULL,
  KEY (`ISRC`)
);

CREATE TABLE `tblSpotifyTrackArtist` (
  `TrackId` VARCHAR(255) NOT NULL,
  `ArtistId` VARCHAR(255) NOT NULL,
  `ArtistOrder` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`TrackId`, `ArtistId`)
);

CREATE TABLE `tblSpotifyAlbum` (
  `AlbumId` VARCHAR(255) NOT NULL PRIMARY KEY,
  `Name` VARCHAR(255) NULL,
  `AlbumType` VARCHAR(255) NULL,
  `Popularity` INT NULL,
  `Copyright` TEXT NULL,
  `Label` VARCHAR(255) NULL,
  `Upc` VARCHAR(255) NULL,
  `ReleaseDate` VARCHAR(255) NULL,
  `ReleaseDatePrecision` VARCHAR(255) NULL,
  `SmallImageFilename` VARCHAR(255) NULL
);

CREATE TABLE `tblSpotifyTrackAlbum` (
  `TrackId` VARCHAR(255) NOT NULL,
  `AlbumId` VARCHAR(255) NOT NULL,
  `TrackPosition` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`TrackId`, `AlbumId`)
);

CREATE TABLE `tblSpotifyPlaylistTrackList2` (
  `PlaylistId` VARCHAR(255) NOT NULL,
  `TrackId` VARCHAR(255) NOT NULL,
  `PlaylistIndex` INT NOT NULL DEFAULT 0,
  `EarliestAdded` DATETIME NULL,
  `Added` DATETIME NULL,
  PRIMARY KEY (`PlaylistId`, `PlaylistIndex`),
  KEY (`TrackId`)
);

CREATE TABLE `tblSpotifyPlaylistTrackListHistory2` (
  `PlaylistId` VARCHAR(255) NOT NULL,
  `Date` DATETIME NOT NULL,
  `TrackId` VARCHAR(255) NOT NULL,
  `PlaylistIndex` INT NOT NULL DEFAULT 0,
  `Popularity` INT NULL,
  PRIMARY KEY (`PlaylistId`, `Date`, `PlaylistIndex`),
  KEY (`TrackId`)
);

CREATE TABLE `tblSpotifyPlaylistTrackListHistoryDates2` (
  `PlaylistId` VARCHAR(255) NOT NULL,
  `Date` DATETIME NOT NULL,
  `Timestamp` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (`PlaylistId`, `Date`)
);

CREATE TABLE `tblSpotifyPlaylistChangeHistory` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `PlaylistId` VARCHAR(255) NULL,
  `Date` DATETIME NOT NULL,
  `ChangeType` INT NOT NULL DEFAULT 0,
  `OldValue` TEXT NULL,
  `NewValue` TEXT NULL,
  `Timestamp` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE `tblSpotifyPlaylistTracklistHistoryMode` (
  `PlaylistId` VARCHAR(255) NOT NULL PRIMARY KEY,
  `SaveMode` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblSpotifyPlaylistStreamSummary` (
  `PlaylistId` VARCHAR(255) NOT NULL,
  `Market` VARCHAR(255) NOT NULL,
  `Streams56Days` INT NOT NULL DEFAULT 0,
  `Streams28Days` INT NOT NULL DEFAULT 0,
  `Streams14Days` INT NOT NULL DEFAULT 0,
  `Streams7Days` INT NOT NULL DEFAULT 0,
  `Listeners56Days` INT NOT NULL DEFAULT 0,
  `Listeners28Days` INT NOT NULL DEFAULT 0,
  `Listeners14Days` INT NOT NULL DEFAULT 0,
  `Listeners7Days` INT NOT NULL DEFAULT 0,
  `StreamsPerListener56days` DOUBLE NOT NULL DEFAULT 0,
  `StreamsPerListener28days` DOUBLE NOT NULL DEFAULT 0,
  `StreamsPerListener14days` DOUBLE NOT NULL DEFAULT 0,
  `StreamsPerListener7days` DOUBLE NOT NULL DEFAULT 0,
  `StreamsLatest` INT NOT NULL DEFAULT 0,
  `ListenersLatest` INT NOT NULL DEFAULT 0,
  `StreamsPerListenerLatest` DOUBLE NOT NULL DEFAULT 0,
  `StreamDays56Days` INT NOT NULL DEFAULT 0,
  `StreamDays28Days` INT NOT NULL DEFAULT 0,
  `StreamDays14Days` INT NOT NULL DEFAULT 0,
  `StreamDays7Days` INT NOT NULL DEFAULT 0,
  `TotalStreamDays` INT NOT NULL DEFAULT 0,
  `LatestDate` DATETIME NULL,
  `Updated` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (`PlaylistId`, `Market`)
);

CREATE TABLE `tblSpotifyPlaylistStreamSummaryGlobal` (
  `PlaylistId` VARCHAR(255) NOT NULL PRIMARY KEY,
  `Streams56Days` INT NOT NULL DEFAULT 0,
  `Streams28Days` INT NOT NULL DEFAULT 0,
  `Streams14Days` INT NOT NULL DEFAULT 0,
  `Streams7Days` INT NOT NULL DEFAULT 0,
  `Listeners56Days` INT NOT NULL DEFAULT 0,
  `Listeners28Days` INT NOT NULL DEFAULT 0,
  `Listeners14Days` INT NOT NULL DEFAULT 0,
  `Listeners7Days` INT NOT NULL DEFAULT 0,
  `StreamsLatest` INT NOT NULL DEFAULT 0,
  `ListenersLatest` INT NOT NULL DEFAULT 0,
  `StreamsPerListenerLatest` DOUBLE NOT NULL DEFAULT 0,
  `StreamsPerListener7days` DOUBLE NOT NULL DEFAULT 0,
  `StreamsPerListener14days` DOUBLE NOT NULL DEFAULT 0,
  `StreamsPerListener28days` DOUBLE NOT NULL DEFAULT 0,
  `StreamsPerListener56days` DOUBLE NOT NULL DEFAULT 0,
  `StreamDays56Days` INT NOT NULL DEFAULT 0,
  `StreamDays28Days` INT NOT NULL DEFAULT 0,
  `StreamDays14Days` INT NOT NULL DEFAULT 0,
  `StreamDays7Days` INT NOT NULL DEFAULT 0,
  `TotalStreamDays` INT NOT NULL DEFAULT 0,
  `AvgStreams56` DOUBLE NULL,
  `AvgStreams28` DOUBLE NULL,
  `AvgStreams14` DOUBLE NULL,
  `AvgStreams7` DOUBLE NULL,
  `AvgListeners56` DOUBLE NULL,
  `AvgListeners28` DOUBLE NULL,
  `AvgListeners14` DOUBLE NULL,
  `AvgListeners7` DOUBLE NULL,
  `LatestDate` DATETIME NULL,
  `Updated` DATETIME NULL
);

CREATE TABLE `tblDeezerPlaylistFansLog` (
  `intDeezerPlaylistId` BIGINT NOT NULL,
  `intFans` INT NOT NULL DEFAULT 0,
  `datDay` DATETIME NOT NULL,
  `datTimestamp` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (`intDeezerPlaylistId`, `datDay`)
);

CREATE TABLE `tblDeezerUserFansLog` (
  `intDeezerUserId` BIGINT NOT NULL,
  `intFans` INT NOT NULL DEFAULT 0,
  `datDay` DATETIME NOT NULL,
  `datTimestamp` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (`intDeezerUserId`, `datDay`)
);

CREATE TABLE `SpotifyPlaylist` (
  `SpotifyUri` VARCHAR(255) NOT NULL PRIMARY KEY,
  `Name` VARCHAR(255) NULL,
  `Description` TEXT NULL,
  `Image` VARCHAR(255) NULL,
  `OwnerId` VARCHAR(255) NULL,
  `CountryCode` VARCHAR(255) NULL,
  `Duration` BIGINT NOT NULL DEFAULT 0,
  `TrackCount` INT NOT NULL DEFAULT 0
);

CREATE TABLE `EditorialPlaylistTheme` (
  `ID` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `AccentColor` VARCHAR(255) NULL,
  `BackgroundColor` VARCHAR(255) NULL,
  `HeaderBackgroundColor` VARCHAR(255) NULL,
  `HeaderImageUrl` VARCHAR(255) NULL,
  `TextColor` VARCHAR(255) NULL,
  `ThemeActive` TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE `EditorialPlaylist_Theme` (
  `PlaylistID` INT NOT NULL PRIMARY KEY,
  `ThemeID` INT NOT NULL
);

CREATE TABLE `EditorialPlaylist_SpotifyPlaylist` (
  `EditorialPlaylistId` INT NOT NULL,
  `SpotifyUri` VARCHAR(255) NOT NULL,
  `PriorityLevel` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`EditorialPlaylistId`, `SpotifyUri`)
);

CREATE TABLE `EditorialPlaylist_DeezerPlaylist` (
  `EditorialPlaylistId` INT NOT NULL,
  `DeezerPlaylistId` BIGINT NOT NULL,
  PRIMARY KEY (`EditorialPlaylistId`, `DeezerPlaylistId`)
);

-- 026_SpotifyImages
CREATE TABLE `tblSpotifyPlaylistImage` (
  `PlaylistId` VARCHAR(255) NOT NULL PRIMARY KEY,
  `SpotifyImageUrl` TEXT NULL,
  `ETag` VARCHAR(255) NULL,
  `LastModified` DATETIME NULL,
  `ImageDataHash` VARCHAR(255) NULL,
  `Timestamp` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

-- 003_Source
CREATE TABLE `tblAdminSearchHistory` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `AdminUserId` VARCHAR(255) NULL,
  `SearchResultUri` VARCHAR(255) NULL,
  `SearchTerm` VARCHAR(255) NULL,
  `SearchResultType` INT NOT NULL DEFAULT 0,
  `Source` VARCHAR(255) NULL,
  `Timestamp` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- 005_SonyNorraroAppleMusic
CREATE TABLE `tblAppleMusicSong` (
  `Id` BIGINT NOT NULL,
  `Storefront` VARCHAR(16) NOT NULL,
  `Name` VARCHAR(255) NULL,
  `ArtistId` BIGINT NOT NULL DEFAULT 0,
  `ArtistName` VARCHAR(255) NULL,
  `AlbumId` BIGINT NOT NULL DEFAULT 0,
  `ArtworkUrl` VARCHAR(500) NULL,
  `ComposerName` VARCHAR(500) NULL,
  `TrackNumber` INT NOT NULL DEFAULT 0,
  `Duration` INT NOT NULL DEFAULT 0,
  `DiscNumber` INT NOT NULL DEFAULT 0,
  `ISRC` VARCHAR(32) NULL,
  `ReleaseDate` DATE NULL,
  PRIMARY KEY (`Id`, `Storefront`),
  KEY (`ISRC`)
);

CREATE TABLE `tblAppleMusicArtist` (
  `Storefront` VARCHAR(16) NOT NULL,
  `Id` BIGINT NOT NULL,
  `Name` VARCHAR(255) NULL,
  PRIMARY KEY (`Id`, `Storefront`)
);

CREATE TABLE `tblAppleMusicSongArtist` (
  `Storefront` VARCHAR(16) NOT NULL,
  `SongId` BIGINT NOT NULL,
  `ArtistId` BIGINT NOT NULL,
  `ArtistOrder` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`Storefront`, `SongId`, `ArtistId`)
);

CREATE TABLE `tblAppleMusicAlbum` (
  `Id` BIGINT NOT NULL,
  `Storefront` VARCHAR(16) NOT NULL,
  `Name` VARCHAR(255) NULL,
  `ReleaseDate` DATE NULL,
  `ReleaseYear` INT NULL,
  `UPC` VARCHAR(255) NULL,
  `ArtistName` VARCHAR(255) NULL,
  `IsSingle` TINYINT(1) NOT NULL DEFAULT 0,
  `TrackCount` INT NOT NULL DEFAULT 0,
  `IsMasteredForItunes` TINYINT(1) NOT NULL DEFAULT 0,
  `RecordLabel` VARCHAR(255) NULL,
  `Copyright` VARCHAR(500) NULL,
  `ArtworkUrl` VARCHAR(500) NULL,
  PRIMARY KEY (`Id`, `Storefront`)
);

CREATE TABLE `tblAppleMusicCurator` (
  `Id` BIGINT NOT NULL PRIMARY KEY,
  `Name` VARCHAR(255) NULL,
  `CuratorType` VARCHAR(255) NULL,
  `CuratorLink` VARCHAR(500) NULL
);

CREATE TABLE `tblAppleMusicPlaylist` (
  `Id` VARCHAR(191) NOT NULL PRIMARY KEY,
  `Name` VARCHAR(255) NULL,
  `Artwork` VARCHAR(500) NULL,
  `PlaylistType` VARCHAR(255) NULL,
  `CuratorId` BIGINT NULL,
  `Removed` TINYINT(1) NOT NULL DEFAULT 0,
  `LatestUpdate` DATETIME NULL
);

CREATE TABLE `tblAppleMusicPlaylistStorefrontData` (
  `PlaylistId` VARCHAR(191) NOT NULL,
  `Storefront` VARCHAR(16) NOT NULL,
  `Name` VARCHAR(255) NULL,
  `Artwork` VARCHAR(500) NULL,
  PRIMARY KEY (`PlaylistId`, `Storefront`)
);

CREATE TABLE `tblAppleMusicPlaylistTracklist` (
  `PlaylistId` VARCHAR(191) NOT NULL,
  `Storefront` VARCHAR(16) NOT NULL,
  `Position` INT NOT NULL DEFAULT 0,
  `SongId` BIGINT NOT NULL DEFAULT 0,
  `PreviousPosition` INT NULL,
  `LatestPositionChange` DATETIME NULL,
  `Added` DATETIME NULL,
  KEY (`PlaylistId`, `Storefront`),
  KEY (`SongId`, `Storefront`)
);

CREATE TABLE `tblAppleMusicPlaylistTracklistHistory` (
  `PlaylistId` VARCHAR(191) NOT NULL,
  `Position` INT NOT NULL DEFAULT 0,
  `SongId` BIGINT NOT NULL DEFAULT 0,
  `Date` DATE NOT NULL,
  `StoreFront` VARCHAR(16) NOT NULL,
  KEY (`PlaylistId`, `StoreFront`, `Date`),
  KEY (`SongId`, `StoreFront`)
);

CREATE TABLE `tblAppleMusicPlaylistTracklistHistoryDate` (
  `PlaylistId` VARCHAR(191) NOT NULL,
  `Storefront` VARCHAR(16) NOT NULL,
  `Date` DATE NOT NULL,
  `Timestamp` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (`PlaylistId`, `Storefront`, `Date`)
);

CREATE TABLE `tblAppleMusicChart` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Storefront` VARCHAR(16) NULL,
  `ChartType` INT NOT NULL DEFAULT 0,
  `ChartName` VARCHAR(255) NULL,
  `Date` DATE NOT NULL,
  `GenreId` INT NULL,
  `Timestamp` DATETIME NOT NULL
);

CREATE TABLE `tblAppleMusicChartSongEntry` (
  `ChartId` INT NOT NULL,
  `Position` INT NOT NULL DEFAULT 0,
  `SongId` BIGINT NOT NULL DEFAULT 0,
  `Name` VARCHAR(255) NULL,
  `ArtistName` VARCHAR(255) NULL,
  KEY (`ChartId`),
  KEY (`SongId`)
);

CREATE TABLE `tblAppleMusicChartAlbumEntry` (
  `ChartId` INT NOT NULL,
  `Position` INT NOT NULL DEFAULT 0,
  `AlbumId` BIGINT NOT NULL DEFAULT 0,
  `Name` VARCHAR(255) NULL,
  `ArtistName` VARCHAR(255) NULL,
  KEY (`ChartId`)
);

CREATE TABLE `tblAppleMusicChartMusicVideoEntry` (
  `ChartId` INT NOT NULL,
  `Position` INT NOT NULL DEFAULT 0,
  `MusicVideoId` BIGINT NOT NULL DEFAULT 0,
  `Name` VARCHAR(255) NULL,
  `ArtistName` VARCHAR(255) NULL,
  KEY (`ChartId`)
);

CREATE TABLE `tblAppleMusicChartPlaylistMostPlayed` (
  `ChartId` INT NOT NULL,
  `Position` INT NOT NULL DEFAULT 0,
  `PlaylistId` VARCHAR(191) NULL,
  `Storefront` VARCHAR(16) NULL,
  KEY (`ChartId`)
);

CREATE TABLE `tblAppleMusicChartSongMostPlayed` (
  `Storefront` VARCHAR(16) NULL,
  `Position` INT NOT NULL DEFAULT 0,
  `SongId` BIGINT NOT NULL DEFAULT 0,
  `ArtistName` VARCHAR(255) NULL,
  `Name` VARCHAR(255) NULL,
  `Date` DATE NOT NULL
);

CREATE TABLE `tblAppleMusicChartTrackSummary` (
  `Storefront` VARCHAR(16) NOT NULL,
  `Isrc` VARCHAR(32) NOT NULL,
  `EntryDate` DATE NOT NULL,
  `EntryPosition` INT NOT NULL DEFAULT 0,
  `PeakDate` DATE NOT NULL,
  `PeakPosition` INT NOT NULL DEFAULT 0,
  `PeakLatestDate` DATE NOT NULL,
  `LatestDate` DATE NOT NULL,
  `LatestPosition` INT NOT NULL DEFAULT 0,
  `CurrentPosition` INT NULL,
  `PreviousPosition` INT NULL,
  `LatestUpdateDate` DATE NOT NULL,
  `LatestUpdateTimestamp` DATETIME NOT NULL,
  PRIMARY KEY (`Storefront`, `Isrc`)
);

CREATE TABLE `tblAppleMusicChartsPlaylistMapping` (
  `DisplayStorefront` VARCHAR(16) NOT NULL,
  `PlaylistId` VARCHAR(191) NOT NULL,
  `TracklistStorefront` VARCHAR(16) NULL,
  PRIMARY KEY (`DisplayStorefront`, `PlaylistId`)
);

CREATE TABLE `tblAppleMusicGenre` (
  `Storefront` VARCHAR(16) NULL,
  `GenreId` BIGINT NOT NULL DEFAULT 0,
  `Name` VARCHAR(255) NULL
);

CREATE TABLE `tblAppleMusicAnalyticsDate` (
  `Date` DATE NOT NULL,
  `DistributerId` INT NOT NULL DEFAULT 0,
  `CountryCode` VARCHAR(16) NULL,
  `FileType` INT NOT NULL DEFAULT 0,
  `VendorId` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblAppleMusicPlaylistStream` (
  `Date` DATE NOT NULL,
  `Storefront` VARCHAR(16) NOT NULL,
  `PlaylistId` VARCHAR(191) NOT NULL,
  `TotalStreams` BIGINT NOT NULL DEFAULT 0,
  `UniqueUsers` BIGINT NOT NULL DEFAULT 0,
  PRIMARY KEY (`Date`, `Storefront`, `PlaylistId`)
);

CREATE TABLE `tblAppleMusicPlaylistStreamSummary` (
  `PlaylistId` VARCHAR(191) NOT NULL,
  `Storefront` VARCHAR(16) NOT NULL,
  `StreamsLatest` INT NOT NULL DEFAULT 0,
  `Streams56Days` INT NOT NULL DEFAULT 0,
  `Streams28Days` INT NOT NULL DEFAULT 0,
  `Streams14Days` INT NOT NULL DEFAULT 0,
  `Streams7Days` INT NOT NULL DEFAULT 0,
  `ListenersLatest` INT NOT NULL DEFAULT 0,
  `Listeners56Days` INT NOT NULL DEFAULT 0,
  `Listeners28Days` INT NOT NULL DEFAULT 0,
  `Listeners14Days` INT NOT NULL DEFAULT 0,
  `Listeners7Days` INT NOT NULL DEFAULT 0,
  `StreamsPerListenerLatest` DOUBLE NOT NULL DEFAULT 0,
  `StreamsPerListener7Days` DOUBLE NOT NULL DEFAULT 0,
  `StreamsPerListener14Days` DOUBLE NOT NULL DEFAULT 0,
  `StreamsPerListener28Days` DOUBLE NOT NULL DEFAULT 0,
  `StreamsPerListener56Days` DOUBLE NOT NULL DEFAULT 0,
  `LatestDate` DATE NOT NULL,
  PRIMARY KEY (`PlaylistId`, `Storefront`)
);

CREATE TABLE `tblAppleMusicStreamSummary` (
  `Date` DATE NOT NULL,
  `Storefront` VARCHAR(16) NOT NULL,
  `TotalStreams` BIGINT NOT NULL DEFAULT 0,
  `TotalListeners` BIGINT NOT NULL DEFAULT 0,
  `SourceSearchStreams` BIGINT NOT NULL DEFAULT 0,
  `SourceOtherStreams` BIGINT NOT NULL DEFAULT 0,
  `SourceDiscoveryStreams` BIGINT NOT NULL DEFAULT 0,
  `SourceLibraryStreams` BIGINT NOT NULL DEFAULT 0,
  `SourceMusicKitStreams` BIGINT NOT NULL DEFAULT 0,
  `ContainerPlaylistStreams` BIGINT NOT NULL DEFAULT 0,
  `ContainerRadioStreams` BIGINT NOT NULL DEFAULT 0,
  `ContainerAlbumStreams` BIGINT NOT NULL DEFAULT 0,
  `ContainerNoneStreams` BIGINT NOT NULL DEFAULT 0,
  `SourceSearchUsers` BIGINT NOT NULL DEFAULT 0,
  `SourceOtherUsers` BIGINT NOT NULL DEFAULT 0,
  `SourceDiscoveryUsers` BIGINT NOT NULL DEFAULT 0,
  `SourceLibraryUsers` BIGINT NOT NULL DEFAULT 0,
  `SourceMusicKitUsers` INT NOT NULL DEFAULT 0,
  `ContainerPlaylistUsers` BIGINT NOT NULL DEFAULT 0,
  `ContainerRadioUsers` BIGINT NOT NULL DEFAULT 0,
  `ContainerAlbumUsers` BIGINT NOT NULL DEFAULT 0,
  `ContainerNoneUsers` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubTypeArtistPlaylist` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubTypeCuratorPlaylist` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubTypeEditorialPlaylist` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubTypeEditorialStation` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubTypeFormatStation` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubTypeNonApplicable` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubTypePersonalMixPlaylist` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubTypePrivateUserPlaylist` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubTypeSeeded` BIGINT NOT NULL DEFAULT 0,
  `ContainerOtherPlaylistsUsers` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`Date`, `Storefront`)
);
CREATE TABLE `tblAppleMusicSongStreams` (
  `DistributerId` INT NOT NULL DEFAULT 0,
  `Date` DATE NOT NULL,
  `CountryCode` VARCHAR(16) NOT NULL,
  `ReportVendorId` VARCHAR(32) NOT NULL,
  `Isrc` VARCHAR(32) NOT NULL,
  `ReportDate` DATETIME NOT NULL,
  `ActionType1` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubtype0` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubtype1` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubtype10` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubtype11` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubtype2` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubtype3` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubtype4` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubtype5` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubtype6` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubtype7` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubtype8` BIGINT NOT NULL DEFAULT 0,
  `ContainerSubtype9` BIGINT NOT NULL DEFAULT 0,
  `ContainerType0` BIGINT NOT NULL DEFAULT 0,
  `ContainerType1` BIGINT NOT NULL DEFAULT 0,
  `ContainerType2` BIGINT NOT NULL DEFAULT 0,
  `ContainerType3` BIGINT NOT NULL DEFAULT 0,
  `ContainerType4` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs0` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs1` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs2` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs3` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs4` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs5` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs6` BIGINT NOT NULL DEFAULT 0,
  `DeviceType0` BIGINT NOT NULL DEFAULT 0,
  `DeviceType1` BIGINT NOT NULL DEFAULT 0,
  `DeviceType2` BIGINT NOT NULL DEFAULT 0,
  `EndReason0` BIGINT NOT NULL DEFAULT 0,
  `EndReason1` BIGINT NOT NULL DEFAULT 0,
  `EndReason2` BIGINT NOT NULL DEFAULT 0,
  `Offline0` BIGINT NOT NULL DEFAULT 0,
  `Offline1` BIGINT NOT NULL DEFAULT 0,
  `Source0` BIGINT NOT NULL DEFAULT 0,
  `Source1` BIGINT NOT NULL DEFAULT 0,
  `Source2` BIGINT NOT NULL DEFAULT 0,
  `Source3` BIGINT NOT NULL DEFAULT 0,
  `Source4` BIGINT NOT NULL DEFAULT 0,
  `Streams` BIGINT NOT NULL DEFAULT 0,
  PRIMARY KEY (`DistributerId`, `Date`, `CountryCode`, `ReportVendorId`, `Isrc`)
);

CREATE TABLE `tblAppleMusicSongContainerStreams` (
  `DistributerId` INT NOT NULL DEFAULT 0,
  `Date` DATE NOT NULL,
  `CountryCode` VARCHAR(16) NOT NULL,
  `ReportVendorId` VARCHAR(32) NOT NULL,
  `Isrc` VARCHAR(32) NOT NULL,
  `ContainerId` VARCHAR(128) NOT NULL,
  `ContainerName` VARCHAR(255) NULL,
  `ContainerSubType` VARCHAR(255) NULL,
  `ReportDate` DATETIME NOT NULL,
  `ActionType1` BIGINT NOT NULL DEFAULT 0,
  `ContainerType0` BIGINT NOT NULL DEFAULT 0,
  `ContainerType1` BIGINT NOT NULL DEFAULT 0,
  `ContainerType2` BIGINT NOT NULL DEFAULT 0,
  `ContainerType3` BIGINT NOT NULL DEFAULT 0,
  `ContainerType4` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs0` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs1` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs2` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs3` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs4` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs5` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs6` BIGINT NOT NULL DEFAULT 0,
  `DeviceType0` BIGINT NOT NULL DEFAULT 0,
  `DeviceType1` BIGINT NOT NULL DEFAULT 0,
  `DeviceType2` BIGINT NOT NULL DEFAULT 0,
  `EndReason0` BIGINT NOT NULL DEFAULT 0,
  `EndReason1` BIGINT NOT NULL DEFAULT 0,
  `EndReason2` BIGINT NOT NULL DEFAULT 0,
  `Offline0` BIGINT NOT NULL DEFAULT 0,
  `Offline1` BIGINT NOT NULL DEFAULT 0,
  `Source0` BIGINT NOT NULL DEFAULT 0,
  `Source1` BIGINT NOT NULL DEFAULT 0,
  `Source2` BIGINT NOT NULL DEFAULT 0,
  `Source3` BIGINT NOT NULL DEFAULT 0,
  `Source4` BIGINT NOT NULL DEFAULT 0,
  `Streams` BIGINT NOT NULL DEFAULT 0,
  PRIMARY KEY (`DistributerId`, `Date`, `CountryCode`, `ReportVendorId`, `Isrc`, `ContainerId`)
);

CREATE TABLE `tblAppleMusicContainerStreams` (
  `DistributerId` INT NOT NULL DEFAULT 0,
  `Date` DATE NOT NULL,
  `CountryCode` VARCHAR(16) NOT NULL,
  `ReportVendorId` VARCHAR(32) NOT NULL,
  `ContainerId` VARCHAR(128) NOT NULL,
  `ContainerName` VARCHAR(255) NULL,
  `ContainerSubType` VARCHAR(255) NULL,
  `ReportDate` DATETIME NOT NULL,
  `ActionType1` BIGINT NOT NULL DEFAULT 0,
  `ContainerType0` BIGINT NOT NULL DEFAULT 0,
  `ContainerType1` BIGINT NOT NULL DEFAULT 0,
  `ContainerType2` BIGINT NOT NULL DEFAULT 0,
  `ContainerType3` BIGINT NOT NULL DEFAULT 0,
  `ContainerType4` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs0` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs1` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs2` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs3` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs4` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs5` BIGINT NOT NULL DEFAULT 0,
  `DeviceOs6` BIGINT NOT NULL DEFAULT 0,
  `DeviceType0` BIGINT NOT NULL DEFAULT 0,
  `DeviceType1` BIGINT NOT NULL DEFAULT 0,
  `DeviceType2` BIGINT NOT NULL DEFAULT 0,
  `EndReason0` BIGINT NOT NULL DEFAULT 0,
  `EndReason1` BIGINT NOT NULL DEFAULT 0,
  `EndReason2` BIGINT NOT NULL DEFAULT 0,
  `Offline0` BIGINT NOT NULL DEFAULT 0,
  `Offline1` BIGINT NOT NULL DEFAULT 0,
  `Source0` BIGINT NOT NULL DEFAULT 0,
  `Source1` BIGINT NOT NULL DEFAULT 0,
  `Source2` BIGINT NOT NULL DEFAULT 0,
  `Source3` BIGINT NOT NULL DEFAULT 0,
  `Source4` BIGINT NOT NULL DEFAULT 0,
  `Streams` BIGINT NOT NULL DEFAULT 0,
  PRIMARY KEY (`DistributerId`, `Date`, `CountryCode`, `ReportVendorId`, `ContainerId`)
);

CREATE TABLE `tblAppleMusicSongStreamDemographics` (
  `DistributerId` INT NOT NULL DEFAULT 0,
  `Date` DATE NOT NULL,
  `CountryCode` VARCHAR(16) NOT NULL,
  `ReportVendorId` INT NOT NULL DEFAULT 0,
  `Isrc` VARCHAR(32) NOT NULL,
  `ReportDate` DATETIME NOT NULL,
  `StreamsGenderFemaleAge0_17` INT NOT NULL DEFAULT 0,
  `StreamsGenderMaleAge0_17` INT NOT NULL DEFAULT 0,
  `StreamsGenderUnknownAge0_17` INT NOT NULL DEFAULT 0,
  `StreamsGenderFemaleAge18_24` INT NOT NULL DEFAULT 0,
  `StreamsGenderMaleAge18_24` INT NOT NULL DEFAULT 0,
  `StreamsGenderUnknownAge18_24` INT NOT NULL DEFAULT 0,
  `StreamsGenderFemaleAge25_34` INT NOT NULL DEFAULT 0,
  `StreamsGenderMaleAge25_34` INT NOT NULL DEFAULT 0,
  `StreamsGenderUnknownAge_25_34` INT NOT NULL DEFAULT 0,
  `StreamsGenderFemaleAge35_44` INT NOT NULL DEFAULT 0,
  `StreamsGenderMaleAge35_44` INT NOT NULL DEFAULT 0,
  `StreamsGenderUnknownAge35_44` INT NOT NULL DEFAULT 0,
  `StreamsGenderFemaleAge45_54` INT NOT NULL DEFAULT 0,
  `StreamsGenderMaleAge45_54` INT NOT NULL DEFAULT 0,
  `StreamsGenderUnknownAge45_54` INT NOT NULL DEFAULT 0,
  `StreamsGenderFemaleAge55_64` INT NOT NULL DEFAULT 0,
  `StreamsGenderMaleAge55_64` INT NOT NULL DEFAULT 0,
  `StreamsGenderUnknownAge55_64` INT NOT NULL DEFAULT 0,
  `StreamsGenderFemaleAge60_plus` INT NOT NULL DEFAULT 0,
  `StreamsGenderMaleAge60_plus` INT NOT NULL DEFAULT 0,
  `StreamsGenderUnknownAge60_plus` INT NOT NULL DEFAULT 0,
  `StreamsGenderFemaleAgeUnknown` INT NOT NULL DEFAULT 0,
  `StreamsGenderMaleAgeUnknown` INT NOT NULL DEFAULT 0,
  `StreamsGenderUnknownAgeUnknown` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`DistributerId`, `Date`, `CountryCode`, `ReportVendorId`, `Isrc`)
);

CREATE TABLE `tblAppleMusicContainerStreamSummary` (
  `ContainerId` VARCHAR(128) NOT NULL,
  `CountryCode` VARCHAR(16) NOT NULL,
  `Streams7Days` BIGINT NOT NULL DEFAULT 0,
  `Streams14Days` BIGINT NOT NULL DEFAULT 0,
  `Streams28Days` BIGINT NOT NULL DEFAULT 0,
  `Streams56Days` BIGINT NOT NULL DEFAULT 0,
  `StreamsLatest` BIGINT NOT NULL DEFAULT 0,
  `StreamDays7Days` INT NOT NULL DEFAULT 0,
  `StreamDays14Days` INT NOT NULL DEFAULT 0,
  `StreamDays28Days` INT NOT NULL DEFAULT 0,
  `StreamDays56Days` INT NOT NULL DEFAULT 0,
  `LatestDate` DATE NOT NULL,
  `Updated` DATETIME NULL,
  PRIMARY KEY (`ContainerId`, `CountryCode`)
);
-- 006_BestOfTheWeek
CREATE TABLE `tblAppleMusicBestOfTheWeekPlaylist` (
  `PlaylistId` VARCHAR(191) NOT NULL,
  `Storefront` VARCHAR(16) NOT NULL,
  PRIMARY KEY (`PlaylistId`, `Storefront`)
);

CREATE TABLE `tblAppleMusicBestOfTheWeekPlaylistTrack` (
  `PlaylistId` VARCHAR(191) NOT NULL,
  `SongId` BIGINT NOT NULL DEFAULT 0,
  `Storefront` VARCHAR(16) NOT NULL,
  `PlaylistIndex` INT NOT NULL DEFAULT 0,
  `Date` DATE NOT NULL,
  PRIMARY KEY (`PlaylistId`, `Storefront`, `Date`, `PlaylistIndex`)
);

-- 029_Api
CREATE TABLE `tblYouTubeChannel` (
  `Id` VARCHAR(64) NOT NULL PRIMARY KEY,
  `Title` VARCHAR(255) NULL
);

CREATE TABLE `tblYouTubeChannelStatistics` (
  `ChannelId` VARCHAR(64) NOT NULL,
  `Date` DATE NOT NULL,
  `Views` BIGINT NULL,
  `Comments` BIGINT NULL,
  `Subscribers` BIGINT NULL,
  `HiddenSubscribers` TINYINT(1) NOT NULL DEFAULT 0,
  `Videos` BIGINT NULL,
  PRIMARY KEY (`ChannelId`, `Date`)
);

CREATE TABLE `tblYouTubeVideo` (
  `Id` VARCHAR(64) NOT NULL PRIMARY KEY,
  `Title` VARCHAR(255) NULL,
  `ChannelId` VARCHAR(64) NULL,
  `ChannelTitle` VARCHAR(255) NULL
);

CREATE TABLE `tblYouTubeVideoStatistics` (
  `VideoId` VARCHAR(64) NOT NULL,
  `Date` DATE NOT NULL,
  `Views` BIGINT NULL,
  `Likes` BIGINT NULL,
  `Dislikes` BIGINT NULL,
  `Comments` BIGINT NULL,
  `Favorites` BIGINT NULL,
  PRIMARY KEY (`VideoId`, `Date`)
);

CREATE TABLE `tblYouTubeChartPlaylist` (
  `PlaylistId` VARCHAR(64) NOT NULL PRIMARY KEY,
  `CountryCode` VARCHAR(16) NULL,
  `ChartType` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblYouTubeChart` (
  `Id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `CountryCode` VARCHAR(16) NULL,
  `ChartType` INT NOT NULL DEFAULT 0,
  `Date` DATE NOT NULL
);

CREATE TABLE `tblYouTubeChartEntry` (
  `ChartId` BIGINT NOT NULL,
  `Position` INT NOT NULL DEFAULT 0,
  `VideoId` VARCHAR(64) NULL,
  `Title` VARCHAR(255) NULL,
  `ChannelId` VARCHAR(64) NULL,
  `ChannelTitle` VARCHAR(255) NULL,
  PRIMARY KEY (`ChartId`, `Position`)
);

-- 025_Common
CREATE TABLE `tblSpotifyAnalyticsAccountStreamInfo` (
  `AccountId` INT NOT NULL DEFAULT 0,
  `Market` VARCHAR(255) NOT NULL,
  `Date` DATETIME NOT NULL,
  `TotalStreams` INT NOT NULL DEFAULT 0,
  `DeviceDesktopStreams` INT NOT NULL DEFAULT 0,
  `DeviceTabletStreams` INT NOT NULL DEFAULT 0,
  `DeviceMobileStreams` INT NOT NULL DEFAULT 0,
  `OSAndroidStreams` INT NOT NULL DEFAULT 0,
  `OSiOSStreams` INT NOT NULL DEFAULT 0,
  `OSWindowsStreams` INT NOT NULL DEFAULT 0,
  `OSMacOSStreams` INT NOT NULL DEFAULT 0,
  `OSOtherStreams` INT NOT NULL DEFAULT 0,
  `SourcePlaylist` INT NOT NULL DEFAULT 0,
  `SourceSearch` INT NOT NULL DEFAULT 0,
  `SourceArtist` INT NOT NULL DEFAULT 0,
  `SourceAlbum` INT NOT NULL DEFAULT 0,
  `SourceCollection` INT NOT NULL DEFAULT 0,
  `SourceOther` INT NOT NULL DEFAULT 0,
  `StreamsFromSonyPlaylists` INT NOT NULL DEFAULT 0,
  `StreamsFromLocalSonyPlaylists` INT NOT NULL DEFAULT 0,
  `UniqueUsers` INT NOT NULL DEFAULT 0,
  `UniqueUsersSourcePlaylist` INT NOT NULL DEFAULT 0,
  `UniqueUsersSourceSearch` INT NOT NULL DEFAULT 0,
  `UniqueUsersSourceArtist` INT NOT NULL DEFAULT 0,
  `UniqueUsersSourceAlbum` INT NOT NULL DEFAULT 0,
  `UniqueUsersSourceCollection` INT NOT NULL DEFAULT 0,
  `UniqueUsersSourceOther` INT NOT NULL DEFAULT 0,
  `UniqueUsersDeviceDesktop` INT NOT NULL DEFAULT 0,
  `UniqueUsersDeviceMobile` INT NOT NULL DEFAULT 0,
  `UniqueUsersDeviceTablet` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`AccountId`, `Market`, `Date`)
);

CREATE TABLE `tblSpotifyAnalyticsAccountDate` (
  `AccountId` INT NOT NULL DEFAULT 0,
  `Market` VARCHAR(255) NOT NULL,
  `Date` DATETIME NOT NULL,
  `LogType` INT NOT NULL DEFAULT 0,
  `Version` INT NOT NULL DEFAULT 0,
  `Timestamp` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (`AccountId`, `Market`, `Date`, `LogType`, `Version`)
);

CREATE TABLE `tblSpotifyAnalyticsDate` (
  `Date` DATETIME NOT NULL,
  `DistributerId` INT NOT NULL DEFAULT 0,
  `CountryCode` VARCHAR(255) NOT NULL,
  `FileType` INT NOT NULL DEFAULT 0,
  `Version` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`Date`, `DistributerId`, `CountryCode`, `FileType`, `Version`)
);

CREATE TABLE `tblSpotifyAnalyticsDatePlaylistProcessed` (
  `CountryCode` VARCHAR(255) NOT NULL,
  `DistributerId` INT NOT NULL DEFAULT 0,
  `Date` DATETIME NOT NULL,
  `AggregatedTimestamp` DATETIME NULL,
  `CategoryStreamsSummary` DATETIME NULL,
  PRIMARY KEY (`CountryCode`, `DistributerId`, `Date`)
);

CREATE TABLE `tblSpotifyAnalyticsAccountPlaylistCategoryStreamSummary` (
  `AccountId` INT NOT NULL DEFAULT 0,
  `Market` VARCHAR(255) NOT NULL,
  `BuzzCategoryId` INT NOT NULL DEFAULT 0,
  `Date` DATETIME NOT NULL,
  `TotalListStreams` INT NOT NULL DEFAULT 0,
  `LocalListStreams` INT NOT NULL DEFAULT 0,
  `TotalListListeners` INT NOT NULL DEFAULT 0,
  `LocalListListeners` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`AccountId`, `Market`, `BuzzCategoryId`, `Date`)
);

CREATE TABLE `tblSpotifyAnalyticsAccountPlaylistCategoryStreamSummary_temp` LIKE `tblSpotifyAnalyticsAccountPlaylistCategoryStreamSummary`;

CREATE TABLE `tblSpotifyTrackStreams` (
  `DistributerId` INT NOT NULL DEFAULT 0,
  `Date` DATETIME NOT NULL,
  `CountryCode` VARCHAR(16) NOT NULL,
  `ReportCountryCode` VARCHAR(16) NOT NULL,
  `Isrc` VARCHAR(32) NOT NULL,
  `ReportDate` DATETIME NULL,
  `DeviceTypePersonalComputer` INT NOT NULL DEFAULT 0,
  `DeviceTypeCellPhone` INT NOT NULL DEFAULT 0,
  `DeviceTypeTablet` INT NOT NULL DEFAULT 0,
  `DeviceTypeGamingConsole` INT NOT NULL DEFAULT 0,
  `DeviceTypeSmartTvDevice` INT NOT NULL DEFAULT 0,
  `DeviceTypeConnectedAudioDevice` INT NOT NULL DEFAULT 0,
  `DeviceTypeBuiltinCarApplication` INT NOT NULL DEFAULT 0,
  `DeviceTypeOther` INT NOT NULL DEFAULT 0,
  `DeviceOsAndroid` INT NOT NULL DEFAULT 0,
  `DeviceOsBlackberry` INT NOT NULL DEFAULT 0,
  `DeviceOsBrowser` INT NOT NULL DEFAULT 0,
  `DeviceOsIos` INT NOT NULL DEFAULT 0,
  `DeviceOsLinux` INT NOT NULL DEFAULT 0,
  `DeviceOsMac` INT NOT NULL DEFAULT 0,
  `DeviceOsOther` INT NOT NULL DEFAULT 0,
  `DeviceOsWindows` INT NOT NULL DEFAULT 0,
  `RepeatPlay` INT NOT NULL DEFAULT 0,
  `ShufflePlay` INT NOT NULL DEFAULT 0,
  `SourceAlbum` INT NOT NULL DEFAULT 0,
  `SourceArtist` INT NOT NULL DEFAULT 0,
  `SourceChart` INT NOT NULL DEFAULT 0,
  `SourceCollection` INT NOT NULL DEFAULT 0,
  `SourceOther` INT NOT NULL DEFAULT 0,
  `SourceOthersPlaylist` INT NOT NULL DEFAULT 0,
  `SourceRadio` INT NOT NULL DEFAULT 0,
  `SourceSearch` INT NOT NULL DEFAULT 0,
  `Streams` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`DistributerId`, `Isrc`, `Date`, `CountryCode`, `ReportCountryCode`)
);

CREATE TABLE `tblSpotifyTrackSkipSave` (
  `DistributerId` INT NOT NULL DEFAULT 0,
  `Date` DATETIME NOT NULL,
  `CountryCode` VARCHAR(16) NOT NULL,
  `Isrc` VARCHAR(32) NOT NULL,
  `ReportDate` DATETIME NULL,
  `ReportCountryCode` VARCHAR(16) NOT NULL,
  `Saves` INT NOT NULL DEFAULT 0,
  `Skips` INT NOT NULL DEFAULT 0,
  `Streams` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`DistributerId`, `Isrc`, `Date`, `CountryCode`, `ReportCountryCode`)
);

CREATE TABLE `tblSpotifyTrackStreamDemographics` (
  `DistributerId` INT NOT NULL DEFAULT 0,
  `Date` DATETIME NOT NULL,
  `CountryCode` VARCHAR(16) NOT NULL,
  `Isrc` VARCHAR(32) NOT NULL,
  `ReportDate` DATETIME NULL,
  `ReportCountryCode` VARCHAR(16) NOT NULL,
  `GenderFemaleAge_0_17` INT NOT NULL DEFAULT 0,
  `GenderMaleAge_0_17` INT NOT NULL DEFAULT 0,
  `GenderNeutralAge_0_17` INT NOT NULL DEFAULT 0,
  `GenderUnknownAge_0_17` INT NOT NULL DEFAULT 0,
  `GenderFemaleAge_18_22` INT NOT NULL DEFAULT 0,
  `GenderMaleAge_18_22` INT NOT NULL DEFAULT 0,
  `GenderNeutralAge_18_22` INT NOT NULL DEFAULT 0,
  `GenderUnknownAge_18_22` INT NOT NULL DEFAULT 0,
  `GenderFemaleAge_23_27` INT NOT NULL DEFAULT 0,
  `GenderMaleAge_23_27` INT NOT NULL DEFAULT 0,
  `GenderNeutralAge_23_27` INT NOT NULL DEFAULT 0,
  `GenderUnknownAge_23_27` INT NOT NULL DEFAULT 0,
  `GenderFemaleAge_28_34` INT NOT NULL DEFAULT 0,
  `GenderMaleAge_28_34` INT NOT NULL DEFAULT 0,
  `GenderNeutralAge_28_34` INT NOT NULL DEFAULT 0,
  `GenderUnknownAge_28_34` INT NOT NULL DEFAULT 0,
  `GenderFemaleAge_35_44` INT NOT NULL DEFAULT 0,
  `GenderMaleAge_35_44` INT NOT NULL DEFAULT 0,
  `GenderNeutralAge_35_44` INT NOT NULL DEFAULT 0,
  `GenderUnknownAge_35_44` INT NOT NULL DEFAULT 0,
  `GenderFemaleAge_45_59` INT NOT NULL DEFAULT 0,
  `GenderMaleAge_45_59` INT NOT NULL DEFAULT 0,
  `GenderNeutralAge_45_59` INT NOT NULL DEFAULT 0,
  `GenderUnknownAge_45_59` INT NOT NULL DEFAULT 0,
  `GenderFemaleAge_60_150` INT NOT NULL DEFAULT 0,
  `GenderMaleAge_60_150` INT NOT NULL DEFAULT 0,
  `GenderNeutralAge_60_150` INT NOT NULL DEFAULT 0,
  `GenderUnknownAge_60_150` INT NOT NULL DEFAULT 0,
  `GenderFemaleAge_unknown` INT NOT NULL DEFAULT 0,
  `GenderMaleAge_unknown` INT NOT NULL DEFAULT 0,
  `GenderNeutralAge_unknown` INT NOT NULL DEFAULT 0,
  `GenderUnknownAge_unknown` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`DistributerId`, `Isrc`, `Date`, `CountryCode`, `ReportCountryCode`)
);

CREATE TABLE `tblSpotifyTrackListener` (
  `DistributerId` INT NOT NULL DEFAULT 0,
  `Date` DATETIME NOT NULL,
  `CountryCode` VARCHAR(16) NOT NULL,
  `Isrc` VARCHAR(32) NOT NULL,
  `ReportDate` DATETIME NULL,
  `ReportCountryCode` VARCHAR(16) NOT NULL,
  `Listeners` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`DistributerId`, `Isrc`, `Date`, `CountryCode`, `ReportCountryCode`)
);

CREATE TABLE `tblSpotifyPlaylistTrackStream` (
  `DistributerId` INT NOT NULL DEFAULT 0,
  `Date` DATETIME NOT NULL,
  `CountryCode` VARCHAR(16) NOT NULL,
  `PlaylistUri` VARCHAR(255) NOT NULL,
  `Isrc` VARCHAR(32) NOT NULL,
  `ReportDate` DATETIME NULL,
  `ReportCountryCode` VARCHAR(16) NOT NULL,
  `DeviceTypePersonalComputer` INT NOT NULL DEFAULT 0,
  `DeviceTypeCellPhone` INT NOT NULL DEFAULT 0,
  `DeviceTypeTablet` INT NOT NULL DEFAULT 0,
  `DeviceTypeGamingConsole` INT NOT NULL DEFAULT 0,
  `DeviceTypeSmartTvDevice` INT NOT NULL DEFAULT 0,
  `DeviceTypeConnectedAudioDevice` INT NOT NULL DEFAULT 0,
  `DeviceTypeBuiltinCarApplication` INT NOT NULL DEFAULT 0,
  `DeviceTypeOther` INT NOT NULL DEFAULT 0,
  `DeviceOsAndroid` INT NOT NULL DEFAULT 0,
  `DeviceOsBlackberry` INT NOT NULL DEFAULT 0,
  `DeviceOsBrowser` INT NOT NULL DEFAULT 0,
  `DeviceOsIos` INT NOT NULL DEFAULT 0,
  `DeviceOsLinux` INT NOT NULL DEFAULT 0,
  `DeviceOsMac` INT NOT NULL DEFAULT 0,
  `DeviceOsOther` INT NOT NULL DEFAULT 0,
  `DeviceOsWindows` INT NOT NULL DEFAULT 0,
  `RepeatPlay` INT NOT NULL DEFAULT 0,
  `ShufflePlay` INT NOT NULL DEFAULT 0,
  `Streams` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`DistributerId`, `PlaylistUri`, `Isrc`, `Date`, `CountryCode`, `ReportCountryCode`)
);

CREATE TABLE `tblSpotifyPlaylistTrackListener` (
  `DistributerId` INT NOT NULL DEFAULT 0,
  `Date` DATETIME NOT NULL,
  `CountryCode` VARCHAR(16) NOT NULL,
  `PlaylistUri` VARCHAR(255) NOT NULL,
  `Isrc` VARCHAR(32) NOT NULL,
  `ReportDate` DATETIME NULL,
  `ReportCountryCode` VARCHAR(16) NOT NULL,
  `Listeners` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`DistributerId`, `PlaylistUri`, `Isrc`, `Date`, `CountryCode`, `ReportCountryCode`)
);

CREATE TABLE `tblSpotifyPlaylistStream` (
  `DistributerId` INT NOT NULL DEFAULT 0,
  `Date` DATETIME NOT NULL,
  `CountryCode` VARCHAR(16) NOT NULL,
  `PlaylistUri` VARCHAR(255) NOT NULL,
  `ReportDate` DATETIME NULL,
  `ReportCountryCode` VARCHAR(16) NOT NULL,
  `DeviceTypePersonalComputer` INT NOT NULL DEFAULT 0,
  `DeviceTypeCellPhone` INT NOT NULL DEFAULT 0,
  `DeviceTypeTablet` INT NOT NULL DEFAULT 0,
  `DeviceTypeGamingConsole` INT NOT NULL DEFAULT 0,
  `DeviceTypeSmartTvDevice` INT NOT NULL DEFAULT 0,
  `DeviceTypeConnectedAudioDevice` INT NOT NULL DEFAULT 0,
  `DeviceTypeBuiltinCarApplication` INT NOT NULL DEFAULT 0,
  `DeviceTypeOther` INT NOT NULL DEFAULT 0,
  `DeviceOsAndroid` INT NOT NULL DEFAULT 0,
  `DeviceOsBlackberry` INT NOT NULL DEFAULT 0,
  `DeviceOsBrowser` INT NOT NULL DEFAULT 0,
  `DeviceOsIos` INT NOT NULL DEFAULT 0,
  `DeviceOsLinux` INT NOT NULL DEFAULT 0,
  `DeviceOsMac` INT NOT NULL DEFAULT 0,
  `DeviceOsOther` INT NOT NULL DEFAULT 0,
  `DeviceOsWindows` INT NOT NULL DEFAULT 0,
  `FreeListeners` INT NOT NULL DEFAULT 0,
  `PaidListeners` INT NOT NULL DEFAULT 0,
  `Listeners` INT NOT NULL DEFAULT 0,
  `RepeatPlay` INT NOT NULL DEFAULT 0,
  `ShufflePlay` INT NOT NULL DEFAULT 0,
  `FreeStreams` INT NOT NULL DEFAULT 0,
  `PaidStreams` INT NOT NULL DEFAULT 0,
  `Streams` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`DistributerId`, `PlaylistUri`, `Date`, `CountryCode`, `ReportCountryCode`)
);

CREATE TABLE `tblSpotifyPlaylistListener` (
  `DistributerId` INT NOT NULL DEFAULT 0,
  `Date` DATETIME NOT NULL,
  `CountryCode` VARCHAR(16) NOT NULL,
  `PlaylistUri` VARCHAR(255) NOT NULL,
  `ReportDate` DATETIME NULL,
  `ReportCountryCode` VARCHAR(16) NOT NULL,
  `Listeners` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`DistributerId`, `PlaylistUri`, `Date`, `CountryCode`, `ReportCountryCode`)
);

-- 020_GalnoNoPlaylistGeneration
CREATE TABLE `tblArtist` (
  `intID` INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `strArtistName` VARCHAR(255) CHARACTER SET utf8 NOT NULL UNIQUE,
  `strImageUrl` VARCHAR(255) NULL,
  `strLastFMImageID` VARCHAR(255) NULL,
  `blnHasSonyTracks` TINYINT(1) NOT NULL DEFAULT 0,
  `intListeners` INT NOT NULL DEFAULT 0,
  `intPlaycount` INT NOT NULL DEFAULT 0,
  `datUpdated` DATETIME NULL
);

CREATE TABLE `tblArtistSimilarArtist` (
  `strArtistName` VARCHAR(255) NOT NULL,
  `strSimilarArtistName` VARCHAR(255) NOT NULL,
  `fltScore` FLOAT NOT NULL DEFAULT 0
);

CREATE TABLE `tblArtistTopTrack` (
  `intArtistID` INT UNSIGNED NOT NULL,
  `strTrackName` VARCHAR(255) NULL,
  `strSpotifyUrl` VARCHAR(255) NULL,
  `blnIsSonyTrack` TINYINT(1) NOT NULL DEFAULT 0,
  `strTerritoryCodes` TEXT NULL,
  `intOrder` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblArtistExtendedTopTrack` (
  `intArtistID` INT UNSIGNED NOT NULL,
  `strTrackName` VARCHAR(255) NULL,
  `strSpotifyUrl` VARCHAR(255) NULL,
  `blnIsSonyTrack` TINYINT(1) NOT NULL DEFAULT 0,
  `strTerritoryCodes` TEXT NULL,
  `intOrder` INT NOT NULL DEFAULT 0,
  `dblDanceability` DOUBLE NULL,
  `dblEnergy` DOUBLE NULL,
  `dblHotness` DOUBLE NULL,
  `dblLoudness` DOUBLE NULL,
  `intMode` INT NULL,
  `dblTempo` DOUBLE NULL,
  `dblArtistFamiliarity` DOUBLE NULL,
  `dblArtistHotness` DOUBLE NULL,
  `intFetchCodeVersion` INT NULL,
  `datFetchDate` DATETIME NULL,
  `strSongTypes` VARCHAR(255) NULL,
  `intDuration` INT NULL,
  `intDeezerID` BIGINT NULL,
  `strISRC` VARCHAR(255) NULL,
  `intServiceType` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblGenreArtist` (
  `intGenreID` INT NOT NULL,
  `strArtistName` VARCHAR(255) NOT NULL,
  `fltScore` FLOAT NOT NULL DEFAULT 0
);

CREATE TABLE `tblTagTopTracks` (
  `strTag` VARCHAR(255) NOT NULL,
  `strArtistName` VARCHAR(255) NOT NULL,
  `strName` VARCHAR(255) NOT NULL,
  `strMBID` VARCHAR(255) NULL,
  `fltScore` FLOAT NOT NULL DEFAULT 0,
  PRIMARY KEY (`strTag`, `strArtistName`, `strName`)
);

CREATE TABLE `tblExtendedTopTracks` (
  `strMBID` VARCHAR(255) NOT NULL PRIMARY KEY,
  `strTrackName` VARCHAR(255) NULL,
  `strArtistName` VARCHAR(255) NULL,
  `blnIsSonyTrack` TINYINT(1) NOT NULL DEFAULT 0,
  `dblDanceability` DOUBLE NULL,
  `dblEnergy` DOUBLE NULL,
  `dblHotness` DOUBLE NULL,
  `dblLoudness` DOUBLE NULL,
  `intMode` INT NULL,
  `dblTempo` DOUBLE NULL,
  `dblArtistFamiliarity` DOUBLE NULL,
  `dblArtistHotness` DOUBLE NULL,
  `datFetchDate` DATETIME NULL,
  `strSongTypes` VARCHAR(255) NULL,
  `intDeezerID` BIGINT NULL
);

CREATE TABLE `tblSpotifyTrack` (
  `strMBID` VARCHAR(255) NOT NULL,
  `strSpotifyUri` VARCHAR(255) NOT NULL,
  `strTerritoryCodes` TEXT NULL,
  `strTrackName` VARCHAR(255) NULL,
  `strArtistName` VARCHAR(255) NULL,
  `intDuration` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`strMBID`, `strSpotifyUri`)
);

CREATE TABLE `tblArtistTags` (
  `strArtistName` VARCHAR(255) NOT NULL,
  `strTagName` VARCHAR(255) NOT NULL,
  `fltScore` FLOAT NOT NULL DEFAULT 0
);

CREATE TABLE `tblTrackTags` (
  `strArtistName` VARCHAR(255) NOT NULL,
  `strTrackName` VARCHAR(255) NOT NULL,
  `strTagName` VARCHAR(255) NOT NULL,
  `fltScore` FLOAT NOT NULL DEFAULT 0
);

CREATE TABLE `tblAutocompleteArtistsEchoNest` (
  `strArtistName` VARCHAR(255) NOT NULL,
  `strAlias` VARCHAR(255) NULL,
  `dblFamiliarity` DOUBLE NOT NULL DEFAULT 0
);

-- 022_SonyNorraroPlaylistSynchronizati
CREATE TABLE `tblPlaylistSynchronization` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `ApplicationId` INT NOT NULL DEFAULT 0,
  `FromPlaylistId` VARCHAR(255) NULL,
  `FromServiceType` INT NOT NULL DEFAULT 0,
  `FromMusicServiceId` INT NOT NULL DEFAULT 0,
  `ToPlaylistId` VARCHAR(255) NULL,
  `ToServiceAccountId` INT NOT NULL DEFAULT 0,
  `Title` VARCHAR(255) NULL,
  `Description` TEXT NULL,
  `LastUpdated` DATETIME NULL,
  `TitleCopyMode` INT NOT NULL DEFAULT 0,
  `DescriptionCopyMode` INT NOT NULL DEFAULT 0,
  `AppendTrackList` TINYINT(1) NOT NULL DEFAULT 0,
  `Active` TINYINT(1) NOT NULL DEFAULT 0,
  `CreatedAt` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `SourceTitle` VARCHAR(255) NULL,
  `SourceImage` VARCHAR(255) NULL,
  `SourceTrackCount` INT NOT NULL DEFAULT 0,
  `SynchronizedTrackCount` INT NOT NULL DEFAULT 0,
  `Error` TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE `tblPlaylistSynchronizationInsertMedia` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `MediaId` VARCHAR(255) NULL,
  `InsertPosition` INT NOT NULL DEFAULT 0,
  `PlaylistSynchronizationId` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblPlaylistSynchronizationLog` (
  `PlaylistSynchronizationId` INT NOT NULL,
  `Time` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `MadeChanges` TINYINT(1) NOT NULL DEFAULT 0,
  `AddedTracks` INT NOT NULL DEFAULT 0,
  `DeletedTracks` INT NOT NULL DEFAULT 0,
  `DeletedDuplicates` INT NOT NULL DEFAULT 0,
  `SourceTracks` INT NOT NULL DEFAULT 0,
  `TargetTrackCount` INT NOT NULL DEFAULT 0,
  `ErrorMessage` TEXT NULL,
  `TriggeredManually` TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE `tblPlaylistSynchronizationTrack` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `ISRC` VARCHAR(255) NULL,
  `ServiceType` INT NOT NULL DEFAULT 0,
  `TrackId` VARCHAR(255) NULL,
  `MatchDate` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE `tblPlaylistSynchronizationFlaggedChannel` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `ChannelId` VARCHAR(255) NULL,
  `FlagType` INT NOT NULL DEFAULT 0
);

-- 028_SonyNorraroTasks, 008_SonyNorraroBootstrap

CREATE TABLE `tblScheduledTask` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Name` VARCHAR(255) NULL,
  `ParameterId` VARCHAR(255) NULL,
  KEY (`ParameterId`),
  KEY (`Name`)
);

CREATE TABLE `tblScheduledTaskLog` (
  `Id` CHAR(36) NOT NULL PRIMARY KEY,
  `ScheduledTaskId` INT NOT NULL,
  `Started` DATETIME NOT NULL,
  `Finished` DATETIME NULL,
  `Error` TINYINT(1) NOT NULL DEFAULT 0,
  `ErrorMessage` TEXT NULL,
  KEY (`ScheduledTaskId`, `Finished`)
);

CREATE TABLE `tblScheduledTaskDataLog` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `ScheduledTaskLogId` CHAR(36) NOT NULL,
  `DataId` VARCHAR(255) NULL,
  `Started` DATETIME NOT NULL,
  `Finished` DATETIME NOT NULL,
  `RepresentationDate` DATETIME NOT NULL,
  `DataSource` VARCHAR(255) NULL,
  `Rows` INT NOT NULL DEFAULT 0,
  `FailedRows` INT NOT NULL DEFAULT 0,
  `Error` TINYINT(1) NOT NULL DEFAULT 0,
  `ErrorMessage` TEXT NULL,
  KEY (`ScheduledTaskLogId`)
);

CREATE TABLE `tblSpotifyArtistMonthlyListenerLog` (
  `ArtistId` VARCHAR(64) NOT NULL,
  `Date` DATE NOT NULL,
  `MonthlyListeners` BIGINT NOT NULL DEFAULT 0,
  `MonthlyListenersDelta` BIGINT NOT NULL DEFAULT 0,
  PRIMARY KEY (`ArtistId`, `Date`)
);

CREATE TABLE `tblEditorialPlaylistDeezerImportUser` (
  `intId` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `intDeezerUserId` BIGINT NOT NULL DEFAULT 0,
  `intApplicationId` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblPlaylistHistoryExport` (
  `Date` DATE NOT NULL,
  `MusicServiceId` INT NOT NULL,
  PRIMARY KEY (`Date`, `MusicServiceId`)
);

CREATE TABLE `tblSonyUPC` (
  `UPC` VARCHAR(64) NOT NULL PRIMARY KEY,
  `LabelId` INT NULL
);

CREATE TABLE `tblSonyUPCLabel` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `LabelName` VARCHAR(255) NOT NULL,
  UNIQUE KEY (`LabelName`)
);

CREATE TABLE `tblSpotifyRelease` (
  `Date` DATE NULL,
  `AlbumUri` VARCHAR(255) NULL,
  `ReleaseType` INT NULL,
  `Title` VARCHAR(500) NULL,
  `ArtistName` VARCHAR(500) NULL,
  `ArtistRank` INT NULL,
  `TrackCount` INT NULL,
  KEY (`Date`),
  KEY (`AlbumUri`)
);

CREATE TABLE `tblSpotifyReleaseDates` (
  `Date` DATE NOT NULL PRIMARY KEY,
  `Url` VARCHAR(500) NULL,
  `Timestamp` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE `tblSpotifyReleaseCluster` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Date` DATE NOT NULL,
  `Order` INT NOT NULL DEFAULT 0
);

CREATE TABLE `tblSpotifyReleaseClusterGenre` (
  `ClusterId` INT NOT NULL,
  `Genre` VARCHAR(255) NOT NULL,
  KEY (`ClusterId`)
);

CREATE TABLE `tblSpotifyReleaseClusterRelease` (
  `ClusterId` INT NOT NULL,
  `AlbumId` VARCHAR(255) NOT NULL,
  KEY (`ClusterId`)
);

-- Settings read by 008 Bootstrapper (AppSettings keys of the same name override these rows).
INSERT INTO tblBootstrap (strKey, strValue) VALUES
('Cache-Prefix', 'norraro:'),
('Redis-HostName', 'localhost'),
('AWSRegion', 'eu-west-1'),
('AWSAccessKey', 'LOCALACCESSKEY'),
('AWSSecretKey', 'LOCALSECRETKEY'),
('AwsBucketPrefix', ''),
('CloudSearchSearchEndpoint', 'http://localhost:4572'),
('ElasticSearchAdminEndpointUrl', 'http://localhost:9200'),
('ElasticSearchAdminIndexName', 'norraro-admin'),
('SpotifyWebApiClientId', 'SPOTIFY_CLIENT_ID'),
('SpotifyWebApiClientSecret', 'SPOTIFY_CLIENT_SECRET'),
('DeezerApplicationId', '100000'),
('DeezerRedirectUrl', 'http://localhost/deezer/callback'),
('LastFM-API-Key', 'LASTFM_API_KEY'),
('LastFM-API-SecretKey', 'LASTFM_API_SECRET'),
('AppleMusicPrivateKey', 'APPLE_MUSIC_PRIVATE_KEY'),
('AppleMusicKid', 'APPLE_MUSIC_KID'),
('AppleMusicIss', 'APPLE_MUSIC_ISS'),
('TracklistHistoryExport-Bucket', 'norraro-tracklist-history-export'),
('TracklistHistoryExport-BucketPath', 'tracklisthistory'),
('TracklistHistoryExport-AccessKey', 'LOCALACCESSKEY'),
('TracklistHistoryExport-SecretKey', 'LOCALSECRETKEY'),
('UploadPlaylistsAndUsers-Bucket', 'norraro-filtr-export'),
('UploadPlaylistsAndUsers-BucketPath', 'filtrexport'),
('UploadPlaylistsAndUsers-AccessKey', 'LOCALACCESSKEY'),
('UploadPlaylistsAndUsers-SecretKey', 'LOCALSECRETKEY'),
('UploadApiResponse-Bucket', 'norraro-api-responses'),
('UploadApiResponse-Region', 'eu-west-1');

-- 002_SonyNorraroAdminAPI

CREATE TABLE `tblInfluentialPlaylist` (
  `Market` VARCHAR(255) NOT NULL,
  `Year` INT NOT NULL,
  `Month` INT NOT NULL,
  `Position` INT NOT NULL,
  `PlaylistUri` VARCHAR(255) NOT NULL,
  `PlaylistName` VARCHAR(255) NULL,
  PRIMARY KEY (`Market`, `Year`, `Month`, `Position`)
);
