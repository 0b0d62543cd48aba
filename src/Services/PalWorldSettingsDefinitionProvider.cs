/*
 * Builds a fixed, in-memory catalogue of server setting definitions and exposes it in two forms:
 * an ordered read-only list and a dictionary keyed by setting key. Five private factory methods
 * each fill in one kind of definition (free text, on/off, list, fixed choices, bounded number), so
 * each entry in the list initializer is one short call. Both properties are built once during
 * static initialization, the list first and the dictionary from it. Callers only read them and
 * never have to set anything up. Defaults are always stored as strings, whatever the value type,
 * such as "True", "32" or "1.000000".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DralaTra.Models;

namespace DralaTra.Services;

/// <summary>
/// Holds no mutable state of its own. Both public properties are get-only and are assigned exactly
/// once, when the type is first used, so every caller sees the same definition instances.
/// </summary>
public static class PalWorldSettingsDefinitionProvider
{
    /// <summary>
    /// Creates a String-typed definition with no range or choices. The default parameter is
    /// optional, so entries such as ServerDescription, ServerPassword and RandomizerSeed pass none
    /// and get an empty default. ServerName and BanListURL supply their own.
    /// </summary>
    private static PalWorldSettingDefinition Text(string key, string displayName, string category, string description, string defaultValue = "")
    {
        // Every factory in this class sets IsRecommendedForBasicUi to true. As a result, every
        // entry in the catalogue carries that flag and none is ever false.
        return new PalWorldSettingDefinition
        {
            Key = key,
            DisplayName = displayName,
            Category = category,
            Type = PalWorldSettingType.String,
            Description = description,
            DefaultValue = defaultValue,
            IsRecommendedForBasicUi = true
        };
    }

    /// <summary>
    /// Creates a Boolean-typed definition. The default is required and is passed as the capitalised
    /// strings "True" or "False" rather than as a bool, so anything comparing or parsing it must
    /// accept that spelling. Min, Max, Step and EnumValues are left as the model sets them.
    /// </summary>
    private static PalWorldSettingDefinition Toggle(string key, string displayName, string category, string description, string defaultValue)
    {
        return new PalWorldSettingDefinition
        {
            Key = key,
            DisplayName = displayName,
            Category = category,
            Type = PalWorldSettingType.Boolean,
            Description = description,
            DefaultValue = defaultValue,
            IsRecommendedForBasicUi = true
        };
    }

    /// <summary>
    /// Creates a List-typed definition whose default is one string holding the whole list. For
    /// example, CrossplayPlatforms passes "(Steam,Xbox,PS5,Mac)" with the parentheses and commas
    /// included. This method stores that string as given and does not split it into items.
    /// </summary>
    private static PalWorldSettingDefinition List(string key, string displayName, string category, string description, string defaultValue)
    {
        return new PalWorldSettingDefinition
        {
            Key = key,
            DisplayName = displayName,
            Category = category,
            Type = PalWorldSettingType.List,
            Description = description,
            DefaultValue = defaultValue,
            IsRecommendedForBasicUi = true
        };
    }

    /// <summary>
    /// Creates an Enum-typed definition. The argument right after the description is the default,
    /// and every argument after that is one allowed choice, gathered into EnumValues through
    /// params. For DeathPenalty the default is "All", and the choices are "None", "Item",
    /// "ItemAndEquipment" and "All". The factory stores the default and the choices without
    /// comparing them, so each call site must make sure its default is also one of its choices.
    /// </summary>
    private static PalWorldSettingDefinition Select(string key, string displayName, string category, string description, string defaultValue, params string[] values)
    {
        return new PalWorldSettingDefinition
        {
            Key = key,
            DisplayName = displayName,
            Category = category,
            Type = PalWorldSettingType.Enum,
            Description = description,
            DefaultValue = defaultValue,
            EnumValues = values,
            IsRecommendedForBasicUi = true
        };
    }

    /// <summary>
    /// Creates a numeric definition. The caller chooses the type, Integer or Float, and passes it
    /// through unchanged. The same method therefore serves both whole-number settings such as ports
    /// and fractional rates. Min, Max and Step are stored as given and the default is not checked
    /// against them. For example, PalEggDefaultHatchingTime gets 0 to 240 in steps of 0.1 with a
    /// default of "72.000000", while ServerPlayerMaxNum gets 1 to 64 in steps of 1 with a default
    /// of "32".
    /// </summary>
    private static PalWorldSettingDefinition Number(string key, string displayName, string category, PalWorldSettingType type, double min, double max, double step, string description, string defaultValue)
    {
        return new PalWorldSettingDefinition
        {
            Key = key,
            DisplayName = displayName,
            Category = category,
            Type = type,
            Description = description,
            DefaultValue = defaultValue,
            Min = min,
            Max = max,
            Step = step,
            IsRecommendedForBasicUi = true
        };
    }

    /// <summary>
    /// Entries are written in runs that share the same category string, and the list keeps this
    /// order. Each Key must stay unique even when case is ignored, because the dictionary built
    /// below fails on a duplicate. Float defaults are written with six decimals and Integer
    /// defaults without any. Some rates allow a minimum of 0, such as the HP regeneration and
    /// hunger rates, while others start at 0.1. Every port setting is limited to 1 to 65535, the
    /// valid port range.
    /// </summary>
    public static IReadOnlyList<PalWorldSettingDefinition> RecommendedDefinitions { get; } =
    [
        Text("ServerName", "서버명", "서버 기본", "서버 목록과 접속 화면에 표시되는 이름입니다.", "Default Palworld Server"),
        Text("ServerDescription", "서버 설명", "서버 기본", "서버 설명입니다."),
        Text("ServerPassword", "서버 비밀번호", "서버 기본", "서버 접속 비밀번호입니다."),
        Text("AdminPassword", "관리자 비밀번호", "서버 기본", "RCON과 관리자 기능에 사용하는 비밀번호입니다."),
        Number("ServerPlayerMaxNum", "최대 접속 인원", "서버 기본", PalWorldSettingType.Integer, 1, 64, 1, "서버 최대 플레이어 수입니다.", "32"),
        Number("CoopPlayerMaxNum", "협동 플레이 인원", "서버 기본", PalWorldSettingType.Integer, 1, 32, 1, "협동 플레이 모드의 최대 인원입니다.", "4"),
        Number("PublicPort", "공개 포트", "서버 기본", PalWorldSettingType.Integer, 1, 65535, 1, "Palworld 서버 접속 포트입니다.", "8211"),
        Text("PublicIP", "공개 IP", "서버 기본", "비워두면 기본 동작을 사용합니다."),
        Text("Region", "서버 지역", "서버 기본", "서버 목록에 표시할 지역 코드입니다."),
        Toggle("bUseAuth", "인증 사용", "서버 기본", "Palworld 서버 인증 기능 사용 여부입니다.", "True"),
        Text("BanListURL", "밴 목록 URL", "서버 기본", "공식 또는 커스텀 밴 목록 주소입니다.", "https://api.palworldgame.com/api/banlist.txt"),
        List("CrossplayPlatforms", "크로스플레이 플랫폼", "서버 기본", "접속을 허용할 플랫폼 목록입니다. 예: (Steam,Xbox,PS5,Mac)", "(Steam,Xbox,PS5,Mac)"),

        Number("DayTimeSpeedRate", "낮 시간 속도", "배율", PalWorldSettingType.Float, 0.1, 5, 0.1, "낮 시간이 흐르는 속도 배율입니다.", "1.000000"),
        Number("NightTimeSpeedRate", "밤 시간 속도", "배율", PalWorldSettingType.Float, 0.1, 5, 0.1, "밤 시간이 흐르는 속도 배율입니다.", "1.000000"),
        Number("ExpRate", "경험치 배율", "배율", PalWorldSettingType.Float, 0.1, 20, 0.1, "플레이어와 팰 경험치 획득 배율입니다.", "1.000000"),
        Number("PalCaptureRate", "포획률", "배율", PalWorldSettingType.Float, 0.1, 10, 0.1, "팰 포획 확률 배율입니다.", "1.000000"),
        Number("PalSpawnNumRate", "팰 출현 배율", "배율", PalWorldSettingType.Float, 0.1, 3, 0.1, "필드 팰 출현 수 배율입니다. 너무 높이면 서버 부하가 커질 수 있습니다.", "1.000000"),
        Number("CollectionDropRate", "채집 드롭 배율", "배율", PalWorldSettingType.Float, 0.1, 10, 0.1, "채집 획득량 배율입니다.", "1.000000"),
        Number("EnemyDropItemRate", "적 드롭 배율", "배율", PalWorldSettingType.Float, 0.1, 10, 0.1, "적 처치 시 아이템 드롭 배율입니다.", "1.000000"),
        Number("WorkSpeedRate", "작업 속도", "배율", PalWorldSettingType.Float, 0.1, 10, 0.1, "작업과 생산 속도 배율입니다.", "1.000000"),
        Number("PlayerAutoHPRegeneRate", "플레이어 HP 회복", "배율", PalWorldSettingType.Float, 0, 10, 0.1, "플레이어 자동 HP 회복 배율입니다.", "1.000000"),
        Number("PlayerAutoHpRegeneRateInSleep", "플레이어 수면 HP 회복", "배율", PalWorldSettingType.Float, 0, 10, 0.1, "수면 중 플레이어 HP 회복 배율입니다.", "1.000000"),
        Number("PalAutoHPRegeneRate", "팰 HP 회복", "배율", PalWorldSettingType.Float, 0, 10, 0.1, "팰 자동 HP 회복 배율입니다.", "1.000000"),
        Number("PalAutoHpRegeneRateInSleep", "팰 수면 HP 회복", "배율", PalWorldSettingType.Float, 0, 10, 0.1, "수면 중 팰 HP 회복 배율입니다.", "1.000000"),
        Number("BuildObjectHpRate", "건축물 HP 배율", "배율", PalWorldSettingType.Float, 0.1, 10, 0.1, "건축물 체력 배율입니다.", "1.000000"),
        Number("BuildObjectDamageRate", "건축물 피해 배율", "배율", PalWorldSettingType.Float, 0.1, 10, 0.1, "건축물이 받거나 주는 피해 배율입니다.", "1.000000"),
        Number("BuildObjectDeteriorationDamageRate", "건축물 열화 피해", "배율", PalWorldSettingType.Float, 0, 10, 0.1, "건축물 내구도 감소 피해 배율입니다.", "1.000000"),
        Number("CollectionObjectHpRate", "채집 오브젝트 HP", "배율", PalWorldSettingType.Float, 0.1, 10, 0.1, "채집 가능한 오브젝트의 체력 배율입니다.", "1.000000"),
        Number("CollectionObjectRespawnSpeedRate", "채집 리스폰 속도", "배율", PalWorldSettingType.Float, 0.1, 10, 0.1, "채집 오브젝트가 다시 생성되는 속도 배율입니다.", "1.000000"),
        Number("PalEggDefaultHatchingTime", "알 부화 시간", "배율", PalWorldSettingType.Float, 0, 240, 0.1, "팰 알 부화 시간입니다.", "72.000000"),

        Number("PlayerDamageRateAttack", "플레이어 공격 배율", "전투", PalWorldSettingType.Float, 0.1, 5, 0.1, "플레이어가 주는 피해 배율입니다.", "1.000000"),
        Number("PlayerDamageRateDefense", "플레이어 방어 배율", "전투", PalWorldSettingType.Float, 0.1, 5, 0.1, "플레이어가 받는 피해 관련 배율입니다.", "1.000000"),
        Number("PalDamageRateAttack", "팰 공격 배율", "전투", PalWorldSettingType.Float, 0.1, 5, 0.1, "팰이 주는 피해 배율입니다.", "1.000000"),
        Number("PalDamageRateDefense", "팰 방어 배율", "전투", PalWorldSettingType.Float, 0.1, 5, 0.1, "팰이 받는 피해 관련 배율입니다.", "1.000000"),
        Select("DeathPenalty", "사망 패널티", "전투", "사망 시 잃는 아이템/장비 범위를 정합니다.", "All", "None", "Item", "ItemAndEquipment", "All"),
        Toggle("bEnablePlayerToPlayerDamage", "플레이어 간 피해", "전투", "플레이어끼리 피해를 줄 수 있는지 설정합니다.", "False"),
        Toggle("bEnableFriendlyFire", "아군 피해", "전투", "아군에게 피해를 줄 수 있는지 설정합니다.", "False"),
        Toggle("bIsPvP", "PvP 모드", "전투", "PvP 규칙을 활성화합니다.", "False"),
        Toggle("bHardcore", "하드코어", "전투", "하드코어 규칙을 활성화합니다.", "False"),
        Toggle("bCharacterRecreateInHardcore", "하드코어 캐릭터 재생성", "전투", "하드코어 모드에서 캐릭터 재생성을 허용합니다.", "False"),
        Toggle("bEnableInvaderEnemy", "습격 이벤트", "전투", "거점 습격 이벤트를 활성화합니다.", "True"),
        Toggle("bActiveUNKO", "UNKO 활성화", "전투", "특수 드롭/이벤트 관련 옵션입니다.", "False"),

        Number("PlayerStomachDecreaceRate", "플레이어 포만감 감소", "생존/이동", PalWorldSettingType.Float, 0, 5, 0.1, "낮을수록 배고픔이 천천히 감소합니다.", "1.000000"),
        Number("PlayerStaminaDecreaceRate", "플레이어 스태미나 감소", "생존/이동", PalWorldSettingType.Float, 0, 5, 0.1, "낮을수록 스태미나 소모가 적습니다.", "1.000000"),
        Number("PalStomachDecreaceRate", "팰 포만감 감소", "생존/이동", PalWorldSettingType.Float, 0, 5, 0.1, "낮을수록 팰 배고픔 감소가 느립니다.", "1.000000"),
        Number("PalStaminaDecreaceRate", "팰 스태미나 감소", "생존/이동", PalWorldSettingType.Float, 0, 5, 0.1, "낮을수록 팰 스태미나 소모가 적습니다.", "1.000000"),
        Number("ItemWeightRate", "아이템 무게 배율", "생존/이동", PalWorldSettingType.Float, 0, 10, 0.1, "아이템 무게 배율입니다.", "1.000000"),
        Toggle("bEnableFastTravel", "빠른 이동 허용", "생존/이동", "빠른 이동 사용 여부입니다.", "True"),
        Toggle("bEnableFastTravelOnlyBaseCamp", "거점 빠른 이동만 허용", "생존/이동", "거점 간 빠른 이동만 허용합니다.", "False"),
        Toggle("EnablePredatorBossPal", "프레데터 보스 팰", "생존/이동", "프레데터 보스 팰 출현 여부입니다.", "True"),
        Toggle("bPalLost", "팰 유실", "생존/이동", "특정 사망/패널티 상황에서 팰 유실 규칙을 사용합니다.", "False"),
        Toggle("bEnableAimAssistPad", "패드 조준 보정", "생존/이동", "게임패드 조준 보정을 활성화합니다.", "True"),
        Toggle("bEnableAimAssistKeyboard", "키보드 조준 보정", "생존/이동", "키보드/마우스 조준 보정을 활성화합니다.", "False"),
        Toggle("bIsStartLocationSelectByMap", "시작 위치 선택", "생존/이동", "지도에서 시작 위치 선택을 허용합니다.", "True"),
        Toggle("bExistPlayerAfterLogout", "로그아웃 후 캐릭터 유지", "생존/이동", "플레이어 로그아웃 후에도 캐릭터를 월드에 남깁니다.", "False"),

        Number("BaseCampMaxNum", "전체 거점 최대 수", "거점/길드", PalWorldSettingType.Integer, 1, 512, 1, "월드 전체 거점 최대 수입니다.", "128"),
        Number("BaseCampMaxNumInGuild", "길드 거점 최대 수", "거점/길드", PalWorldSettingType.Integer, 1, 10, 1, "길드당 거점 최대 수입니다.", "3"),
        Number("BaseCampWorkerMaxNum", "거점 작업 팰 수", "거점/길드", PalWorldSettingType.Integer, 1, 50, 1, "거점에서 일할 수 있는 팰 수입니다.", "15"),
        Number("GuildPlayerMaxNum", "길드 최대 인원", "거점/길드", PalWorldSettingType.Integer, 1, 100, 1, "길드 최대 플레이어 수입니다.", "20"),
        Toggle("bAutoResetGuildNoOnlinePlayers", "미접속 길드 자동 초기화", "거점/길드", "장기간 미접속 길드를 자동 초기화합니다.", "False"),
        Number("AutoResetGuildTimeNoOnlinePlayers", "길드 초기화 시간", "거점/길드", PalWorldSettingType.Float, 1, 720, 1, "길드 자동 초기화 기준 시간입니다.", "72.000000"),
        Toggle("bAllowGlobalPalboxExport", "글로벌 팰박스 내보내기", "거점/길드", "글로벌 팰박스 내보내기를 허용합니다.", "True"),
        Toggle("bAllowGlobalPalboxImport", "글로벌 팰박스 가져오기", "거점/길드", "글로벌 팰박스 가져오기를 허용합니다.", "False"),
        Number("MaxBuildingLimitNum", "건축물 제한 수", "거점/길드", PalWorldSettingType.Integer, 0, 10000, 1, "월드 전체 건축물 제한 수입니다. 0은 기본값입니다.", "0"),
        Toggle("bBuildAreaLimit", "건축 구역 제한", "거점/길드", "건축 가능 구역 제한을 활성화합니다.", "False"),
        Toggle("bCanPickupOtherGuildDeathPenaltyDrop", "타 길드 사망 드롭 줍기", "거점/길드", "다른 길드 플레이어의 사망 패널티 드롭을 주울 수 있게 합니다.", "False"),
        Toggle("bEnableDefenseOtherGuildPlayer", "타 길드 방어 허용", "거점/길드", "다른 길드 플레이어에 대한 방어 관련 규칙을 활성화합니다.", "False"),
        Toggle("bInvisibleOtherGuildBaseCampAreaFX", "타 길드 거점 표시 숨김", "거점/길드", "다른 길드 거점 영역 표시 효과를 숨깁니다.", "False"),

        Number("AutoSaveSpan", "자동 저장 간격", "운영", PalWorldSettingType.Float, 1, 300, 1, "서버 자동 저장 간격입니다.", "30.000000"),
        Number("SupplyDropSpan", "보급품 드롭 간격", "운영", PalWorldSettingType.Integer, 0, 720, 1, "보급품 드롭 간격입니다.", "180"),
        Number("ChatPostLimitPerMinute", "분당 채팅 제한", "운영", PalWorldSettingType.Integer, 1, 120, 1, "플레이어별 분당 채팅 제한입니다.", "10"),
        Number("DropItemMaxNum", "드롭 아이템 최대 수", "운영", PalWorldSettingType.Integer, 0, 10000, 1, "월드에 유지되는 드롭 아이템 최대 수입니다.", "3000"),
        Number("DropItemMaxNum_UNKO", "UNKO 드롭 최대 수", "운영", PalWorldSettingType.Integer, 0, 1000, 1, "UNKO 관련 드롭 아이템 최대 수입니다.", "100"),
        Number("DropItemAliveMaxHours", "드롭 아이템 유지 시간", "운영", PalWorldSettingType.Float, 0, 24, 0.1, "드롭 아이템이 유지되는 시간입니다.", "1.000000"),
        Number("ServerReplicatePawnCullDistance", "서버 복제 거리", "운영", PalWorldSettingType.Float, 1000, 50000, 100, "서버가 캐릭터/팰 상태를 복제하는 거리입니다.", "15000.000000"),
        Toggle("bIsMultiplay", "멀티플레이", "운영", "멀티플레이 서버 동작 여부입니다.", "False"),
        Toggle("bEnableNonLoginPenalty", "미접속 패널티", "운영", "장시간 미접속 플레이어/길드 패널티를 활성화합니다.", "True"),
        Toggle("bIsUseBackupSaveData", "공식 백업 저장 사용", "운영", "Palworld 공식 백업 저장 기능 사용 여부입니다.", "True"),
        Toggle("bShowPlayerList", "플레이어 목록 표시", "운영", "플레이어 목록 표시 여부입니다.", "False"),
        Toggle("bIsShowJoinLeftMessage", "입장/퇴장 메시지", "운영", "플레이어 입장/퇴장 메시지를 표시합니다.", "True"),
        Toggle("bAllowClientMod", "클라이언트 모드 허용", "운영", "클라이언트 모드 접속을 허용합니다.", "True"),
        Select("LogFormatType", "로그 형식", "운영", "서버 로그 출력 형식을 선택합니다.", "Text", "Text", "Json"),

        Select("RandomizerType", "랜덤라이저 방식", "고급/실험", "월드 랜덤라이저 방식을 선택합니다. 기존 월드에서는 주의해서 사용하세요.", "None", "None", "Region", "All"),
        Text("RandomizerSeed", "랜덤라이저 시드", "고급/실험", "랜덤라이저에 사용할 시드 값입니다."),
        Toggle("bIsRandomizerPalLevelRandom", "팰 레벨 랜덤", "고급/실험", "랜덤라이저 사용 시 팰 레벨도 무작위로 설정합니다.", "False"),
        Toggle("RCONEnabled", "RCON 활성화", "RCON / REST", "RCON 명령 사용 여부입니다.", "False"),
        Number("RCONPort", "RCON 포트", "RCON / REST", PalWorldSettingType.Integer, 1, 65535, 1, "RCON 접속 포트입니다.", "25575"),
        Toggle("RESTAPIEnabled", "REST API 활성화", "RCON / REST", "Palworld REST API 사용 여부입니다.", "False"),
        Number("RESTAPIPort", "REST API 포트", "RCON / REST", PalWorldSettingType.Integer, 1, 65535, 1, "REST API 포트입니다.", "8212")
    ];

    /// <summary>
    /// Static initializers run in the order they appear in the file, which is why this property
    /// comes after RecommendedDefinitions: if they were swapped, ToDictionary would run on a null
    /// list and type initialization would fail. OrdinalIgnoreCase means a lookup with
    /// "serverplayermaxnum" finds the "ServerPlayerMaxNum" entry. Two keys that differ only in case
    /// make ToDictionary throw, which leaves the whole class unusable. The values are the same
    /// definitions that the list holds.
    /// </summary>
    public static IReadOnlyDictionary<string, PalWorldSettingDefinition> RecommendedDefinitionsByKey { get; } =
        RecommendedDefinitions.ToDictionary(definition => definition.Key, StringComparer.OrdinalIgnoreCase);
}
