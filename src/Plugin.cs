/*
 * Registers a BepInEx plugin that binds its configuration entries, copies their values into static
 * settings on the feature classes, and applies Harmony patches one class at a time so a failing
 * class only switches off its own feature. Each frame, Update drives the feature ticks and itself
 * scales the local player's movement and jump from a custom Agility skill, widens the map
 * discovery radius from an Exploration skill, and draws an in-game clock. Seven custom skill types
 * are added to the skill list and kept valid, and Agility is fed XP from the game's running and
 * jumping. Nested classes add bulk repair at the workbench and make item prefabs float.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace DalriTia
{

/// <summary>
/// The GUID given here is reused as the Harmony ID in Awake.
/// </summary>
[BepInPlugin("qol.tordetor", "QOL TORDETOR", "2.15.0")]
public class Plugin : BaseUnityPlugin
{
  /// <summary>
  /// Custom skill IDs: seven consecutive values cast into Skills.SkillType. The same constants are
  /// registered in RegisterSkills, accepted by KeepOnLoad, handed to the feature classes in Awake
  /// and turned into the localization key "skill_" plus the integer value, so all of these uses
  /// must change together.
  /// </summary>
  const Skills.SkillType AgilitySkill = (Skills.SkillType)715293104;
  const Skills.SkillType ExploreSkill = (Skills.SkillType)715293105;
  const Skills.SkillType MiningSkill = (Skills.SkillType)715293106;
  const Skills.SkillType VitalitySkill = (Skills.SkillType)715293107;
  const Skills.SkillType WoodSkill = (Skills.SkillType)715293108;
  const Skills.SkillType CraftSkill = (Skills.SkillType)715293109;
  const Skills.SkillType StrengthSkill = (Skills.SkillType)715293110;

  /// <summary>
  /// Configuration handles, filled by Config.Bind in Awake and null before it. The Agility,
  /// Exploration, Clock, AutoRepair, Float, EquipSlots panel and ping key entries are read live
  /// where they are used; the rest reach their features only as the copies made by
  /// ApplyConfigValues.
  /// </summary>
  static ConfigEntry<float> xpRate;
  static ConfigEntry<float> maxSpeed;
  static ConfigEntry<float> maxJump;
  static ConfigEntry<float> maxFall;
  static ConfigEntry<bool> autoRepair;
  static ConfigEntry<bool> clockEnabled;
  static ConfigEntry<bool> floatItems;
  static ConfigEntry<bool> equipSlots;
  static ConfigEntry<bool> exploreEnabled;
  static ConfigEntry<bool> miningEnabled;
  static ConfigEntry<int> portalPinIcon;
  static ConfigEntry<float> depositRange;
  static ConfigEntry<float> depositX;
  static ConfigEntry<float> depositY;
  static ConfigEntry<float> chestRange;
  static ConfigEntry<string> charcoalWeights;
  static ConfigEntry<int> kilnCapacity;
  static ConfigEntry<int> craftAmountCap;
  static ConfigEntry<bool> recipeFilter;
  static ConfigEntry<bool> craftAmount;
  static ConfigEntry<float> recipeFilterHeight;
  static ConfigEntry<float> shipPerPlayer;
  static ConfigEntry<float> furnaceEfficiency;
  static ConfigEntry<float> bronzeRatio;
  static ConfigEntry<int> smelterWidth;
  static ConfigEntry<int> smelterRows;
  static ConfigEntry<int> capeLevel;
  static ConfigEntry<int> capeResin;
  static ConfigEntry<float> clockOffset;
  static ConfigEntry<float> clockSize;
  static ConfigEntry<float> maxRadius;
  static ConfigEntry<float> xpPerPixel;
  static ConfigEntry<float> foodGap;
  static ConfigEntry<float> slotIconAlpha;
  static ConfigEntry<float> miningBonus;
  static ConfigEntry<float> miningTierWeight;
  static ConfigEntry<float> miningXp;
  static ConfigEntry<bool> vitalityEnabled;
  static ConfigEntry<bool> buildNoStamina;
  static ConfigEntry<bool> buildNoWear;
  static ConfigEntry<bool> woodEnabled;
  static ConfigEntry<bool> buildNoMoveStamina;
  static ConfigEntry<float> woodBonus;
  static ConfigEntry<float> woodTierWeight;
  static ConfigEntry<float> woodXp;
  static ConfigEntry<bool> archeryEnabled;
  static ConfigEntry<bool> craftEnabled;
  static ConfigEntry<bool> strengthEnabled;
  static ConfigEntry<bool> foodNoDecay;
  static ConfigEntry<bool> foodAutoEat;
  static ConfigEntry<bool> restedEnabled;
  static ConfigEntry<bool> firesEnabled;
  static ConfigEntry<bool> extraSlots;
  static ConfigEntry<bool> teleportAll;
  static ConfigEntry<bool> introSkip;
  static ConfigEntry<bool> dustHide;
  static ConfigEntry<bool> shipEnabled;
  static ConfigEntry<bool> furnaceEnabled;
  static ConfigEntry<bool> signShift;
  static ConfigEntry<bool> hoverBuildTool;
  static ConfigEntry<bool> swimKeepGear;
  static ConfigEntry<bool> slotIcons;
  static ConfigEntry<bool> keepAchievements;
  static ConfigEntry<bool> pingEnabled;
  static ConfigEntry<bool> mapShare;
  static ConfigEntry<bool> serverConfig;
  static ConfigEntry<bool> portalPins;
  static ConfigEntry<bool> depositEnabled;
  static ConfigEntry<bool> charcoal;
  static ConfigEntry<bool> smelterBox;
  static ConfigEntry<bool> trollCape;
  static ConfigEntry<bool> bronze;
  static ConfigEntry<KeyboardShortcut> pingKey;
  static ConfigEntry<KeyboardShortcut> pingForceKey;
  static ConfigEntry<bool> pingShowName;
  static ConfigEntry<bool> pingBeam;
  static ConfigEntry<bool> freeMovement;
  static ConfigEntry<float> terrainLimit;
  static ConfigEntry<float> buildSupport;
  static ConfigEntry<float> stubHealth;
  static ConfigEntry<bool> stubsEnabled;
  static ConfigEntry<bool> quickStack;
  static ConfigEntry<bool> quickStackMerge;
  static ConfigEntry<bool> quickStackAmmo;
  static ConfigEntry<bool> quickStackPotions;
  static ConfigEntry<bool> showStock;
  static ConfigEntry<bool> cookTime;
  static ConfigEntry<bool> tarEnabled;
  static ConfigEntry<bool> buildEnabled;
  static ConfigEntry<bool> chestCrafting;
  static ConfigEntry<bool> petsFollow;
  static ConfigEntry<bool> petsPortal;
  static ConfigEntry<bool> weatherFog;
  static ConfigEntry<bool> hoeFullLevel;
  static ConfigEntry<float> hoeRadius;
  static ConfigEntry<bool> hoeHeight;
  static ConfigEntry<KeyCode> hoeKey;
  static ConfigEntry<KeyCode> hoeSizeKey;
  static ConfigEntry<float> hoeMaxSize;
  static ConfigEntry<bool> hoeSquare;
  static ConfigEntry<bool> hoeOneWay;
  static ConfigEntry<bool> hoeRestore;
  static ConfigEntry<int> mistOpacity;
  static ConfigEntry<bool> keepInventory;
  static ConfigEntry<float> pingBeamHeight;
  static ConfigEntry<float> pingBeamSeconds;
  static ConfigEntry<float> pingPinRange;
  static ConfigEntry<float> pingDistance;
  static ConfigEntry<float> restedMinutes;
  static ConfigEntry<float> strengthBonus;
  static ConfigEntry<float> strengthXpEffort;
  static ConfigEntry<float> strengthXpLoad;
  static ConfigEntry<float> strengthLoad;
  static ConfigEntry<float> craftDiscount;
  static ConfigEntry<float> craftXp;
  static ConfigEntry<float> craftTimeCut;
  static ConfigEntry<float> archeryStamina;
  static ConfigEntry<float> archeryAccuracy;
  static ConfigEntry<float> vitalityBonus;
  static ConfigEntry<float> vitalityXp;
  static ConfigEntry<float> vitalityStamina;

  /// <summary>
  /// Static handle to this plugin's ConfigFile, set first in Awake so other classes can reach the
  /// same file.
  /// </summary>
  internal static ConfigFile Cfg;
  /// <summary>
  /// Static reference to the live plugin component, set in Awake and null until then.
  /// </summary>
  internal static MonoBehaviour Host;
  /// <summary>
  /// Points at ApplyConfigValues so code without this instance can re-copy the entry values into
  /// the feature classes after entries change.
  /// </summary>
  internal static Action ApplyConfig;

  /// <summary>
  /// Last local player seen by UpdateBonuses; a different instance triggers a fresh capture of the
  /// base movement values below.
  /// </summary>
  Player player;
  /// <summary>
  /// Base walk, jog and run speeds and jump force, captured before any bonus. UpdateBonuses always
  /// multiplies these, never the already scaled player fields, so the bonus does not compound from
  /// frame to frame.
  /// </summary>
  float walk;
  float jog;
  float run;
  float jump;
  /// <summary>
  /// Game's explore radius, captured from the first Minimap seen while this is still zero; 0 means
  /// not captured yet.
  /// </summary>
  float baseRadius;
  /// <summary>
  /// Clock label created lazily by UpdateClock; null until the HUD exists and the clock is enabled.
  /// </summary>
  TMP_Text clock;

  /// <summary>
  /// Copies the current entry values into static fields on the feature classes. The features read
  /// those copies, not the entries, so a changed entry takes effect only when this runs again, for
  /// example through ApplyConfig. It must run after every Bind in Awake, because reading Value on
  /// an unbound entry would dereference a null field.
  /// </summary>
  void ApplyConfigValues()
  {
    ExtraSlots.Enabled = extraSlots.Value;
    SlotIcons.Enabled = slotIcons.Value;
    SlotIcons.Alpha = slotIconAlpha.Value;
    Mining.Enabled = miningEnabled.Value;
    Mining.MaxDamageBonus = miningBonus.Value;
    Mining.TierWeight = miningTierWeight.Value;
    Mining.XpPerHit = miningXp.Value;
    Vitality.Enabled = vitalityEnabled.Value;
    Vitality.MaxHealthBonus = vitalityBonus.Value;
    Vitality.MaxStaminaBonus = vitalityStamina.Value;
    Vitality.XpPerHealth = vitalityXp.Value;
    Strength.Enabled = strengthEnabled.Value;
    Strength.MaxBonus = strengthBonus.Value;
    Strength.XpPerEffort = strengthXpEffort.Value;
    Strength.XpPerSecond = strengthXpLoad.Value;
    Strength.LoadThreshold = strengthLoad.Value;
    Crafting.Enabled = craftEnabled.Value;
    Crafting.MaxDiscount = craftDiscount.Value;
    Crafting.XpPerCraft = craftXp.Value;
    Crafting.MaxTimeCut = craftTimeCut.Value;
    Rested.Enabled = restedEnabled.Value;
    Rested.MinutesPerLevel = restedMinutes.Value;
    Fires.Enabled = firesEnabled.Value;
    Grave.KeepInventory = keepInventory.Value;
    Teleport.Enabled = teleportAll.Value;
    Intro.Enabled = introSkip.Value;
    Dust.Enabled = dustHide.Value;
    Signs.Enabled = signShift.Value;
    HammerHover.Enabled = hoverBuildTool.Value;
    Swim.Enabled = swimKeepGear.Value;
    KeepAchievements.Enabled = keepAchievements.Value;
    QuickPing.Enabled = pingEnabled.Value;
    QuickPing.MaxDistance = pingDistance.Value;
    QuickPing.ShowName = pingShowName.Value;
    Building.Enabled = buildEnabled.Value;
    Building.Multiplier = buildSupport.Value;
    ChestCrafting.Enabled = chestCrafting.Value;
    ChestCrafting.Range = chestRange.Value;
    Pets.Enabled = petsFollow.Value;
    Pets.Portal = petsPortal.Value;
    // Terrain receives only its limit here; it has no enable entry of its own.
    Terrain.Limit = terrainLimit.Value;
    Hoe.FullLevel = hoeFullLevel.Value;
    Hoe.Radius = hoeRadius.Value;
    Hoe.PlayerHeight = hoeHeight.Value;
    Hoe.Key = hoeKey.Value;
    Hoe.SizeKey = hoeSizeKey.Value;
    Hoe.MaxSize = hoeMaxSize.Value;
    Hoe.Square = hoeSquare.Value;
    Hoe.OneWay = hoeOneWay.Value;
    Hoe.Restore = hoeRestore.Value;
    Stubs.Enabled = stubsEnabled.Value;
    Tar.Enabled = tarEnabled.Value;
    Mist.Opacity = mistOpacity.Value;
    Mist.Weather = weatherFog.Value;
    Stubs.Health = stubHealth.Value;
    QuickStack.Enabled = quickStack.Value;
    QuickStack.Merge = quickStackMerge.Value;
    QuickStack.KeepAmmo = quickStackAmmo.Value;
    QuickStack.KeepPotions = quickStackPotions.Value;
    Requirements.Enabled = showStock.Value;
    CookTime.Enabled = cookTime.Value;
    Stamina.FreeMovement = freeMovement.Value;
    PingText.Beam = pingBeam.Value;
    PingText.BeamHeight = pingBeamHeight.Value;
    PingText.BeamSeconds = pingBeamSeconds.Value;
    QuickPing.PinRange = pingPinRange.Value;
    MapShare.Enabled = mapShare.Value;
    Bronze.Enabled = bronze.Value;
    Bronze.Ratio = bronzeRatio.Value;
    TrollCape.Enabled = trollCape.Value;
    TrollCape.Level = capeLevel.Value;
    TrollCape.ResinCost = capeResin.Value;
    SmelterBox.Enabled = smelterBox.Value;
    SmelterBox.Width = smelterWidth.Value;
    SmelterBox.Rows = smelterRows.Value;
    BlastFurnace.Enabled = furnaceEnabled.Value;
    BlastFurnace.Efficiency = furnaceEfficiency.Value;
    Sailing.Enabled = shipEnabled.Value;
    Sailing.PerPlayer = shipPerPlayer.Value;
    Charcoal.Enabled = charcoal.Value;
    Charcoal.WeightList = charcoalWeights.Value;
    Charcoal.KilnCapacity = kilnCapacity.Value;
    RecipeFilter.Enabled = recipeFilter.Value;
    RecipeFilter.Height = recipeFilterHeight.Value;
    CraftAmount.Enabled = craftAmount.Value;
    CraftAmount.Cap = craftAmountCap.Value;
    PortalPins.Enabled = portalPins.Value;
    PortalPins.Icon = portalPinIcon.Value;
    Deposit.Enabled = depositEnabled.Value;
    Deposit.Range = depositRange.Value;
    Deposit.OffsetX = depositX.Value;
    Deposit.OffsetY = depositY.Value;
    ServerConfig.Enabled = serverConfig.Value;
    FoodDecay.Enabled = foodNoDecay.Value;
    FoodSlots.Enabled = foodAutoEat.Value;
    Archery.Enabled = archeryEnabled.Value;
    Archery.StaminaReduction = archeryStamina.Value;
    Archery.AccuracyBonus = archeryAccuracy.Value;
    Woodcutting.Enabled = woodEnabled.Value;
    Woodcutting.MaxDamageBonus = woodBonus.Value;
    Woodcutting.TierWeight = woodTierWeight.Value;
    Woodcutting.XpPerHit = woodXp.Value;
    BuildTools.NoStamina = buildNoStamina.Value;
    BuildTools.NoDurability = buildNoWear.Value;
    BuildTools.NoMoveStamina = buildNoMoveStamina.Value;
  }

  /// <summary>
  /// Startup order matters: static handles first, then the entries are bound with automatic saving
  /// off, the file is written once, values are copied into the features, and only then are patches
  /// applied, so each patch sees configured values the first time it runs.
  /// </summary>
  void Awake()
  {
    Cfg = Config;
    Host = this;
    // With automatic saving off, each Bind does not rewrite the file; the single Config.Save below
    // writes everything at once.
    Config.SaveOnConfigSet = false;
    // From here on ApplyConfig is non-null for the rest of the plugin's life.
    ApplyConfig = ApplyConfigValues;

    // Agility entries are not copied anywhere; UpdateBonuses, FallResist and GainXp read them
    // live.
    xpRate = Config.Bind("Agility", "XpMultiplier", 1f, "XP por segundo correndo e por pulo");
    maxSpeed = Config.Bind("Agility", "MaxSpeedBonus", 0.3f, "Bônus de velocidade no nível 100 (0.3 = +30%)");
    maxJump = Config.Bind("Agility", "MaxJumpBonus", 0.35f, "Bônus de força do pulo no nível 100 (0.5 = +50%)");
    maxFall = Config.Bind("Agility", "MaxFallDamageReduction", 0.8f, "Redução do dano de queda no nível 100 (0.8 = -80%)");
    autoRepair = Config.Bind("AutoRepair", "Enabled", true, "Conserta todos os itens de uma vez ao usar a bancada");
    clockEnabled = Config.Bind("Clock", "Enabled", true, "Mostra dia e hora do jogo no topo da tela");
    clockOffset = Config.Bind("Clock", "OffsetY", -12f, "Distância do topo da tela, em pixels (mais negativo = mais baixo)");
    clockSize = Config.Bind("Clock", "FontSize", 18f, "Tamanho da fonte do relógio");
    floatItems = Config.Bind("Float", "Enabled", true, "Faz todo item boiar; no vanilla metais e carnes afundam");
    equipSlots = Config.Bind("EquipSlots", "Enabled", true, "Linha extra do inventário reservada para armadura");
    foodGap = Config.Bind("EquipSlots", "RowGap", 16f, "Vão entre a mochila e a linha de equipamento e comida, em pixels");
    extraSlots = Config.Bind("EquipSlots", "ExtraSlots", true, "Liga as teclas 9 e 0 das duas colunas novas da barra de atalhos");
    slotIcons = Config.Bind("EquipSlots", "SlotIcons", true, "Desenha no fundo de cada slot reservado o símbolo do que vai ali");
    slotIconAlpha = Config.Bind("EquipSlots", "SlotIconOpacity", 0.25f, "Opacidade desses símbolos, de 0 a 1");
    exploreEnabled = Config.Bind("Exploration", "Enabled", true, "Skill de Exploração: aumenta o raio de descoberta do mapa");
    maxRadius = Config.Bind("Exploration", "MaxRadiusBonus", 1f, "Bônus de raio no nível 100 (1.0 = dobro do padrão)");
    xpPerPixel = Config.Bind("Exploration", "XpPerDiscovery", 0.002f, "XP por pedaço novo de mapa revelado; ajuste se subir rápido ou devagar demais");
    miningEnabled = Config.Bind("Mining", "Enabled", true, "Skill de Mineração: menos batidas por minério e chance de derrubar o veio inteiro");
    miningBonus = Config.Bind("Mining", "MaxDamageBonus", 1f, "Bônus de dano no nível 100 (1.0 = dobro)");
    miningTierWeight = Config.Bind("Mining", "PickaxeTierWeight", 0.25f, "Quanto a qualidade da picareta soma ao bônus");
    miningXp = Config.Bind("Mining", "XpPerHit", 1f, "XP por batida que machuca o minério");
    // Skill IDs are handed to the features right after their entries are bound, since
    // ApplyConfigValues does not set them.
    Mining.Skill = MiningSkill;
    vitalityEnabled = Config.Bind("Vitality", "Enabled", true, "Skill de Vitalidade: XP por vida curada, bônus de vida máxima");
    vitalityBonus = Config.Bind("Vitality", "MaxHealthBonus", 0.5f, "Bônus de vida máxima no nível 100 (0.5 = +50%)");
    vitalityXp = Config.Bind("Vitality", "XpPerHealth", 0.02f, "XP por ponto de vida efetivamente curado");
    vitalityStamina = Config.Bind("Vitality", "MaxStaminaBonus", 0.5f, "Bônus de stamina máxima no nível 100 (0.5 = +50%)");
    Vitality.Skill = VitalitySkill;
    strengthEnabled = Config.Bind("Strength", "Enabled", true, "Skill de Força: aumenta o peso que dá para carregar");
    strengthBonus = Config.Bind("Strength", "MaxCarryBonus", 0.5f, "Bônus de peso máximo no nível 100 (0.5 = +50%)");
    strengthXpEffort = Config.Bind("Strength", "XpPerEffort", 0.2f, "XP por ação de esforço (golpe de picareta ou machado, correr, pular, soco e arma corpo a corpo)");
    strengthXpLoad = Config.Bind("Strength", "XpPerSecondLoaded", 0.2f, "XP por segundo andando carregado");
    strengthLoad = Config.Bind("Strength", "LoadThreshold", 0.75f, "Fração da capacidade a partir da qual carregar treina força");
    Strength.Skill = StrengthSkill;
    craftEnabled = Config.Bind("Crafting", "Enabled", true, "Skill de Criação: tudo que se fabrica ou constrói custa menos recursos");
    craftDiscount = Config.Bind("Crafting", "MaxDiscount", 0.25f, "Redução de recursos no nível 100 (0.25 = 25%), com mínimo de 1 por recurso");
    craftTimeCut = Config.Bind("Crafting", "MaxTimeCut", 0.5f, "Redução do tempo de fabricação no nível 100 (0.5 = metade), 5% a cada 10 níveis");
    craftXp = Config.Bind("Crafting", "XpPerCraft", 0.2f, "XP por item fabricado ou ação de martelo");
    Crafting.Skill = CraftSkill;
    restedEnabled = Config.Bind("Rested", "Enabled", true, "Dormir dá o estado de descansado com tempo fixo");
    restedMinutes = Config.Bind("Rested", "MinutesPerComfortLevel", 10f, "Minutos de descansado por nível de conforto ao dormir");
    firesEnabled = Config.Bind("Fires", "InfiniteFuel", true, "Fogueiras e tochas de parede não consomem combustível");
    // Unlike most toggles here, this one defaults to off.
    keepInventory = Config.Bind("Grave", "KeepInventory", false, "Ao morrer você mantém a mochila inteira e nenhuma lápide é criada; a penalidade Casual do mundo só mantém o que está equipado");
    teleportAll = Config.Bind("Teleport", "AllItems", true, "Portais aceitam qualquer item, inclusive minério e ovo do Moder");
    petsFollow = Config.Bind("Pets", "AllFollow", true, "Todo animal domado segue com E, como o lobo");
    petsPortal = Config.Bind("Pets", "FollowThroughPortals", true, "Animais que estão te seguindo atravessam o portal com você");
    introSkip = Config.Bind("Intro", "SkipStartupVideo", true, "Pula o vídeo que toca ao abrir o jogo");
    dustHide = Config.Bind("Dust", "HidePlaceEffects", true, "Esconde a fumaça e a terra voando do martelo, da enchada e do plantador; o som fica");
    signShift = Config.Bind("Interact", "SignRequiresShift", true, "Placas só abrem com Shift+E, para não interagir sem querer");
    hoverBuildTool = Config.Bind("Interact", "HoverWithBuildTool", true, "Permite interagir com objetos com martelo, enxada ou cultivador na mão");
    swimKeepGear = Config.Bind("Swim", "KeepGear", true, "Mantém o que está na mão ao nadar, em vez de guardar");
    keepAchievements = Config.Bind("Achievements", "KeepEnabled", true, "Mantém os achievements ativos só por ter mod instalado; trapaça de verdade continua bloqueando");
    pingEnabled = Config.Bind("Ping", "Enabled", true, "Ping no ponto para onde você está mirando, sem abrir o mapa");
    // The default is whatever QuickPing.Key holds at this point; afterwards Update copies the
    // entry back into QuickPing.Key every frame, so key changes apply without ApplyConfig.
    pingKey = Config.Bind("Ping", "Key", QuickPing.Key, "Tecla do ping rápido (aceita modificadores, ex.: LeftShift + Z)");
    pingDistance = Config.Bind("Ping", "MaxDistance", 1000f, "Distância máxima da mira, em metros");
    pingShowName = Config.Bind("Ping", "ShowName", true, "Mostra o nome do que está sob a mira junto do ping");
    buildEnabled = Config.Bind("Building", "Enabled", true, "Constrói mais longe e mais alto antes das peças quebrarem");
    buildSupport = Config.Bind("Building", "SupportMultiplier", 3f, "Quanto multiplicar o alcance da estrutura (3 = o triplo do jogo)");
    furnaceEnabled = Config.Bind("BlastFurnace", "MeltEarlierMetals", true, "O alto-forno também derrete cobre, estanho, ferro e prata, gastando menos");
    furnaceEfficiency = Config.Bind("BlastFurnace", "Efficiency", 0.5f, "Fração do tempo e do carvão para esses metais (0.5 = metade)");
    shipEnabled = Config.Bind("Ship", "CrewSpeed", true, "Cada pessoa a bordo deixa o barco mais rápido");
    shipPerPlayer = Config.Bind("Ship", "SpeedPerPlayer", 0.25f, "Quanto cada pessoa a bordo soma na força da vela (0.25 = 25%)");
    stubsEnabled = Config.Bind("Stubs", "Enabled", true, "Tocos de árvore caem com um golpe só");
    stubHealth = Config.Bind("Stubs", "Health", 1f, "Vida do toco (o jogo usa bem mais)");
    recipeFilter = Config.Bind("RecipeFilter", "Enabled", true, "Campo acima da lista de receitas para filtrar pelo nome");
    recipeFilterHeight = Config.Bind("RecipeFilter", "Height", 30f, "Altura do campo de filtro, em pixels; sai do topo da lista");
    craftAmount = Config.Bind("CraftAmount", "Enabled", true, "Seletor de quantidade ao lado do botão de fabricar, começando em 1");
    craftAmountCap = Config.Bind("CraftAmount", "MaxAmount", 999, "Teto da quantidade; o limite real continua sendo o que os recursos permitem");
    mistOpacity = Config.Bind("Mist", "MistlandsOpacity", 100, "Opacidade da névoa do Mistlands, de 0 a 100; 100 é a do jogo e 0 tira a névoa, inclusive para a visão dos inimigos e para mirar em objetos");
    weatherFog = Config.Bind("Mist", "NoWeatherFog", true, "Tira também a névoa normal do clima: a densidade da névoa vira zero e os bancos de névoa deixam de ser criados");
    tarEnabled = Config.Bind("Tar", "FreeItems", true, "Itens e plantas no alcatrão podem ser pegos normalmente");
    chestCrafting = Config.Bind("ChestCrafting", "Enabled", true, "Fabricar e construir usam os recursos dos baús em volta, inclusive baú aberto");
    chestRange = Config.Bind("ChestCrafting", "Range", 50f, "Raio em metros dos baús que fabricar e construir alcançam, contado de você; a bancada ainda precisa te cobrir");
    quickStack = Config.Bind("QuickStack", "KeepReservedSlots", true, "Guardar segurando o E não leva a barra de atalhos nem a linha de equipamento e comida");
    quickStackMerge = Config.Bind("QuickStack", "MergeStacks", true, "Ao guardar, junta as pilhas soltas do mesmo item no baú e na mochila");
    quickStackAmmo = Config.Bind("QuickStack", "KeepAmmo", true, "Flecha, virote e isca nunca são guardados sozinhos, em qualquer lugar da mochila");
    quickStackPotions = Config.Bind("QuickStack", "KeepPotions", true, "Poção e hidromel nunca são guardados sozinhos; beber é decisão sua");
    showStock = Config.Bind("Requirements", "ShowAvailable", true, "Mostra entre parênteses quanto você tem de cada recurso, contando mochila e baús ao alcance");
    cookTime = Config.Bind("CookTime", "Enabled", true, "Mostra quanto falta para ficar pronto ao mirar na fogueira ou no fermentador");
    terrainLimit = Config.Bind("Terrain", "Limit", 16f, "Quanto o terreno pode subir ou descer em relação ao original, em metros (o jogo usa 8)");
    hoeFullLevel = Config.Bind("Hoe", "FullLevel", true, "Com a tecla segurada, cada ferramenta da enchada que mexe no terreno nivela o círculo inteiro num clique; sem a tecla, a enchada age como no jogo");
    hoeKey = Config.Bind("Hoe", "FullLevelKey", KeyCode.LeftShift, "Tecla segurada no clique para o nivelamento completo");
    hoeHeight = Config.Bind("Hoe", "PlayerHeight", true, "A altura do nivelamento é a do personagem, não a do ponto onde você mira: fique onde quer o piso e clique");
    hoeSquare = Config.Bind("Hoe", "Square", true, "Põe na tela de modos da enchada um nivelamento de área quadrada: um quadrado encosta no outro sem deixar pedaço no meio, e a marca no chão também fica quadrada");
    hoeOneWay = Config.Bind("Hoe", "OneWay", true, "Põe na tela de modos da enchada dois nivelamentos de um lado só: um que sobe o chão mais baixo que você e um que desce o chão mais alto, sempre na sua altura e sempre em círculo");
    hoeRestore = Config.Bind("Hoe", "Restore", true, "Põe na tela de modos da enchada um modo que devolve a altura e a cor do chão que o mundo gerou, apagando o que a enchada e a picareta fizeram ali");
    hoeSizeKey = Config.Bind("Hoe", "SizeKey", KeyCode.LeftControl, "Tecla segurada com as setas esquerda e direita para diminuir e aumentar o círculo da enchada; None desliga");
    hoeMaxSize = Config.Bind("Hoe", "MaxSize", 4f, "Quantas vezes o círculo da enchada pode crescer além do tamanho do jogo");
    hoeRadius = Config.Bind("Hoe", "LevelRadius", 0f, "Raio mínimo do nivelamento, em metros; 0 mantém a área que a própria ferramenta já afeta");
    freeMovement = Config.Bind("Stamina", "FreeMovement", true, "Correr, pular e nadar não consomem stamina");
    pingBeam = Config.Bind("Ping", "Beam", true, "Desenha um feixe vertical no ponto pingado, para achar o lugar por cima da mata");
    pingBeamHeight = Config.Bind("Ping", "BeamHeight", 500f, "Altura do feixe, em metros");
    pingBeamSeconds = Config.Bind("Ping", "BeamSeconds", 0f, "Duração do feixe em segundos; 0 acompanha a duração do próprio ping");
    pingPinRange = Config.Bind("Ping", "PinRange", 8f, "Distância para considerar que já existe pin igual ali, em metros");
    pingForceKey = Config.Bind("Ping", "PinKey", QuickPing.PinKey, "Tecla que pinga e também marca no mapa");
    serverConfig = Config.Bind("ServerConfig", "UseServerValues", true, "Enquanto conectado, usa os valores de configuração do servidor nas seções que afetam o jogo");
    bronze = Config.Bind("Bronze", "Enabled", true, "Fundir bronze devolve tantas barras quanto os ingredientes gastos");
    bronzeRatio = Config.Bind("Bronze", "BarsPerBarSpent", 1f, "Barras de bronze por barra gasta (1 = não perde material)");
    trollCape = Config.Bind("TrollCape", "Enabled", true, "Capa de couro de troll melhorada dá imunidade a ficar molhado");
    capeLevel = Config.Bind("TrollCape", "Level", 4, "Nível de melhoria da capa que concede a imunidade");
    capeResin = Config.Bind("TrollCape", "ResinCost", 50, "Resina exigida nesse nível de melhoria");
    smelterBox = Config.Bind("SmelterBox", "Enabled", true, "Fundições abrem como baú ao mirar em qualquer parte da estrutura");
    smelterWidth = Config.Bind("SmelterBox", "Width", 5, "Colunas da janela da fundição");
    smelterRows = Config.Bind("SmelterBox", "Rows", 2, "Linhas da janela da fundição");
    charcoal = Config.Bind("Charcoal", "Enabled", true, "Cada tipo de madeira rende uma quantidade diferente de carvão no forno");
    kilnCapacity = Config.Bind("Charcoal", "KilnCapacity", 100, "Quantas unidades o forno de carvão guarda na fila (o jogo usa bem menos); 0 deixa só o bastante para a madeira mais pesada");
    // Weights go to Charcoal as one raw string; the comma and colon list is parsed there, not
    // here.
    charcoalWeights = Config.Bind("Charcoal", "Weights", "Wood:1,RoundLog:5,FineWood:8,ElderBark:10,YggdrasilWood:15,Blackwood:20,Frostwood:25", "Carvão por unidade de cada madeira, pelo nome do prefab. Não listada rende o normal do jogo");
    portalPins = Config.Bind("PortalPins", "Enabled", true, "Ao nomear um portal, cria um pin com esse nome no mapa de todos");
    portalPinIcon = Config.Bind("PortalPins", "PinIcon", 4, "Ícone do pin, de 0 a 4 (os cinco ícones de marcação do jogo)");
    depositEnabled = Config.Bind("Deposit", "Enabled", true, "Botão \"Guardar itens\" na mochila, que guarda o que você carrega nos baús em volta, cada coisa no baú que já tem aquilo");
    depositX = Config.Bind("Deposit", "ButtonOffsetX", 0f, "Ajuste horizontal do campo Stash, em pixels, a partir da posição que ele mesmo calcula na coluna à direita da mochila");
    depositY = Config.Bind("Deposit", "ButtonOffsetY", 0f, "Ajuste vertical do campo Stash, em pixels, a partir da posição que ele mesmo calcula abaixo dos outros campos da coluna; negativo desce mais");
    depositRange = Config.Bind("Deposit", "Range", 50f, "Raio em metros dos baús que recebem");
    mapShare = Config.Bind("MapShare", "Enabled", true, "Compartilha a exploração do mapa automaticamente com todos os jogadores que têm o mod");
    foodNoDecay = Config.Bind("Food", "NoDecay", true, "A comida mantém 100% do efeito durante todo o tempo dela, em vez de ir caindo");
    foodAutoEat = Config.Bind("Food", "AutoEat", true, "Come sozinho das três células de comida quando o efeito anterior acaba");
    archeryEnabled = Config.Bind("Archery", "Enabled", true, "Retrabalho da skill de Arco do jogo: stamina e precisão");
    archeryStamina = Config.Bind("Archery", "StaminaReduction", 0.5f, "Redução de stamina do arco no nível 100 (0.5 = metade)");
    archeryAccuracy = Config.Bind("Archery", "AccuracyBonus", 1f, "Quanto o nível aproxima a dispersão do melhor valor do próprio arco (1.0 = chega lá no 100)");
    woodEnabled = Config.Bind("Woodcutting", "Enabled", true, "Skill de Lenhador: menos golpes por árvore");
    woodBonus = Config.Bind("Woodcutting", "MaxDamageBonus", 1f, "Bônus de dano no nível 100 (1.0 = dobro)");
    woodTierWeight = Config.Bind("Woodcutting", "AxeTierWeight", 0.25f, "Quanto a qualidade do machado soma ao bônus");
    woodXp = Config.Bind("Woodcutting", "XpPerHit", 1f, "XP por golpe que machuca a árvore");
    Woodcutting.Skill = WoodSkill;
    buildNoStamina = Config.Bind("BuildTools", "NoStamina", true, "Martelo, enxada e cultivador não consomem stamina");
    buildNoWear = Config.Bind("BuildTools", "NoDurability", true, "Martelo, enxada e cultivador não se desgastam com o uso");
    buildNoMoveStamina = Config.Bind("BuildTools", "NoStaminaInBuildMode", true, "Com martelo, enxada ou cultivador na mão, nada consome stamina (inclusive correr e pular)");
    // One write of the whole file, after every entry has been bound.
    Config.Save();
    // Features get their first values before any patch is applied below.
    ApplyConfigValues();

    // This first PatchAll applies the attributes on Plugin's own methods (skill registration,
    // validity, XP and fall damage) and is not wrapped by PatchSafe.
    Harmony harmony = new Harmony("qol.tordetor");
    harmony.PatchAll(typeof(Plugin));
    // The repair postfix invokes these two reflected methods, so its class is patched only when
    // both were found; otherwise auto-repair stays off with a warning while the other features
    // still load.
    if (Repair.RepairOne == null || Repair.HaveRepairable == null)
      Logger.LogWarning("Auto-repair desligado: InventoryGui.RepairOneItem / HaveRepairableItems não encontrados");
    else
      PatchSafe(harmony, typeof(Repair));
    // Each feature class is patched on its own; PatchSafe turns a failure into a warning naming
    // the class, and the classes after it are still patched.
    PatchSafe(harmony, typeof(Float));
    PatchSafe(harmony, typeof(Equipment));
    PatchSafe(harmony, typeof(Exploration));
    PatchSafe(harmony, typeof(Mining));
    PatchSafe(harmony, typeof(Vitality));
    PatchSafe(harmony, typeof(BuildTools));
    PatchSafe(harmony, typeof(Woodcutting));
    PatchSafe(harmony, typeof(Archery));
    PatchSafe(harmony, typeof(Crafting));
    PatchSafe(harmony, typeof(FoodDecay));
    PatchSafe(harmony, typeof(Rested));
    PatchSafe(harmony, typeof(Fires));
    PatchSafe(harmony, typeof(Teleport));
    PatchSafe(harmony, typeof(Strength));
    PatchSafe(harmony, typeof(Intro));
    PatchSafe(harmony, typeof(Dust));
    PatchSafe(harmony, typeof(Hotbar));
    PatchSafe(harmony, typeof(Signs));
    PatchSafe(harmony, typeof(HammerHover));
    PatchSafe(harmony, typeof(Swim));
    PatchSafe(harmony, typeof(KeepAchievements));
    PatchSafe(harmony, typeof(MapShare));
    PatchSafe(harmony, typeof(PortalPins));
    PatchSafe(harmony, typeof(Deposit));
    PatchSafe(harmony, typeof(Charcoal));
    PatchSafe(harmony, typeof(SmelterBox));
    PatchSafe(harmony, typeof(TrollCape));
    PatchSafe(harmony, typeof(Bronze));
    PatchSafe(harmony, typeof(PingText));
    PatchSafe(harmony, typeof(BlastFurnace));
    PatchSafe(harmony, typeof(Sailing));
    PatchSafe(harmony, typeof(Stubs));
    PatchSafe(harmony, typeof(Tar));
    PatchSafe(harmony, typeof(Mist));
    PatchSafe(harmony, typeof(RecipeFilter));
    PatchSafe(harmony, typeof(CraftAmount));
    PatchSafe(harmony, typeof(QuickStack));
    PatchSafe(harmony, typeof(Requirements));
    PatchSafe(harmony, typeof(CookTime));
    PatchSafe(harmony, typeof(Terrain));
    PatchSafe(harmony, typeof(Hoe));
    PatchSafe(harmony, typeof(Building));
    PatchSafe(harmony, typeof(Grave));
    PatchSafe(harmony, typeof(ChestCrafting));
    PatchSafe(harmony, typeof(Pets));
    PatchSafe(harmony, typeof(Potion));
  }

  /// <summary>
  /// Applies one class's patches and catches any exception, logging the class name with the message
  /// instead of letting it stop Awake.
  /// </summary>
  void PatchSafe(Harmony harmony, Type type)
  {
    try
    {
      harmony.PatchAll(type);
    }
    catch (Exception err)
    {
      Logger.LogWarning(type.Name + " desligado: " + err.Message);
    }
  }

  /// <summary>
  /// Per-frame driver. UpdateBonuses runs first; ticks that depend on elapsed time receive
  /// Time.deltaTime, the others poll their own state.
  /// </summary>
  void Update()
  {
    UpdateBonuses();
    Strength.Tick(Time.deltaTime);
    FoodSlots.Tick(Time.deltaTime);
    ExtraSlots.Tick();
    // Ping keys are copied every frame right before QuickPing.Tick uses them, so rebinding works
    // without ApplyConfig.
    QuickPing.Key = pingKey.Value;
    QuickPing.PinKey = pingForceKey.Value;
    QuickPing.Tick();
    MapShare.Tick(Time.deltaTime);
    ServerConfig.Tick(Time.deltaTime);
    SmelterBox.Tick(Time.deltaTime);
    Pets.Tick();
    Hoe.Tick();
    Potion.Tick();
    Deposit.Tick(Time.deltaTime);
    UpdateExploration();
    // Called each frame with the live EquipSlots flag and row gap, so panel changes follow the
    // config directly.
    Equipment.EnsurePanel(equipSlots.Value, foodGap.Value);
    UpdateClock();
  }

  /// <summary>
  /// Scales the local player's movement and jump from the Agility skill; nothing happens until a
  /// local player exists.
  /// </summary>
  void UpdateBonuses()
  {
    Player local = Player.m_localPlayer;
    if (local == null) return;

    // A different Player instance gets its unmodified values recorded before the first scaling is
    // applied to it.
    if (local != player)
    {
      player = local;
      walk = local.m_walkSpeed;
      jog = local.m_speed;
      run = local.m_runSpeed;
      jump = local.m_jumpForce;
    }

    // Equipment rows and inventory size are refreshed every frame for the current player with the
    // live EquipSlots flag.
    Equipment.RefreshRows(local);
    Equipment.EnsureSize(local.GetInventory(), equipSlots.Value);
    Stamina.Tick(local);

    // Example: factor 0.5 with MaxSpeedBonus 0.3 gives speed 1.15, so a base run speed of 10
    // becomes 11.5; with MaxJumpBonus 0.35 the jump multiplier is 1.175. Factor 0 restores the
    // base values exactly.
    float factor = local.GetSkillFactor(AgilitySkill);
    float speed = 1f + factor * maxSpeed.Value;
    local.m_walkSpeed = walk * speed;
    local.m_speed = jog * speed;
    local.m_runSpeed = run * speed;
    local.m_jumpForce = jump * (1f + factor * maxJump.Value);
  }

  /// <summary>
  /// Grows the map discovery radius with the Exploration skill and turns the newly revealed map
  /// counted in Exploration.NewPixels into XP.
  /// </summary>
  void UpdateExploration()
  {
    Minimap map = Minimap.instance;
    Player local = Player.m_localPlayer;
    if (map == null || local == null) return;

    // The base is captured once and then kept across later Minimap instances.
    if (baseRadius <= 0f) baseRadius = map.m_exploreRadius;
    // Disabled, the game's radius is put back, so switching off undoes the bonus without a
    // restart; no XP is paid, and pixels counted meanwhile stay in NewPixels until the feature is
    // on again.
    if (!exploreEnabled.Value)
    {
      map.m_exploreRadius = baseRadius;
      return;
    }

    // Example: base 100 with factor 0.5 and MaxRadiusBonus 1 gives 150; at factor 1 it doubles to
    // 200.
    map.m_exploreRadius = baseRadius * (1f + local.GetSkillFactor(ExploreSkill) * maxRadius.Value);
    if (Exploration.NewPixels <= 0) return;

    // XP per frame is capped at 2: 500 new pixels at 0.002 give 1.0, while 2000 pixels would give
    // 4.0 and are cut to 2. The surplus is lost because the counter is zeroed either way.
    float xp = Mathf.Min(Exploration.NewPixels * xpPerPixel.Value, 2f);
    Exploration.NewPixels = 0;
    local.RaiseSkill(ExploreSkill, xp);
  }

  /// <summary>
  /// Maintains an in-game day and time label at the top center of the HUD.
  /// </summary>
  void UpdateClock()
  {
    // Switched off, the text is hidden until it is switched back on.
    if (clock != null) clock.gameObject.SetActive(clockEnabled.Value);
    // The label is built and updated only when enabled and both the HUD and the environment
    // manager exist.
    if (!clockEnabled.Value || Hud.instance == null || EnvMan.instance == null) return;

    if (clock == null)
    {
      // Cloned from the HUD's health text so it inherits that font and style, and parented to the
      // HUD root; auto sizing is turned off so the configured font size holds.
      clock = Instantiate(Hud.instance.m_healthText, Hud.instance.m_rootObject.transform);
      clock.name = "AgilityClock";
      clock.alignment = TextAlignmentOptions.Top;
      clock.enableAutoSizing = false;
      RectTransform rect = clock.rectTransform;
      // Pivot and both anchors at (0.5, 1) pin the 300 by 40 box to the top center, so a negative
      // anchoredPosition Y moves it down from the top edge.
      Vector2 top = new Vector2(0.5f, 1f);
      rect.pivot = top;
      rect.anchorMax = top;
      rect.anchorMin = top;
      rect.sizeDelta = new Vector2(300f, 40f);
      // Rotation and scale are reset so the clone does not keep the source text's local transform.
      rect.localRotation = Quaternion.identity;
      rect.localScale = Vector3.one;
    }

    // Size and offset are reapplied every frame, so config edits show at once.
    clock.fontSize = clockSize.Value;
    clock.rectTransform.anchoredPosition = new Vector2(0f, clockOffset.Value);
    // Day fraction to clock time: 0.3 gives 7.2 hours, hour 7, minute 12, shown as 07:12; 0.75
    // gives 18:00. Both casts truncate, so minutes are never rounded up.
    float hours = EnvMan.instance.GetDayFraction() * 24f;
    int hour = (int)hours;
    int minute = (int)((hours - hour) * 60f);
    clock.text = string.Format("Day {0} · {1:00}:{2:00}", EnvMan.instance.GetDay(), hour, minute);
  }

  /// <summary>
  /// Postfix on Skills.Awake: appends the seven custom definitions to that instance's m_skills
  /// list, injected by field name, each with an icon borrowed from a game skill.
  /// </summary>
  [HarmonyPatch(typeof(Skills), "Awake")]
  [HarmonyPostfix]
  static void RegisterSkills(List<Skills.SkillDef> ___m_skills)
  {
    AddSkill(___m_skills, AgilitySkill, "Agility", Skills.SkillType.Run, "Running and jumping increase movement speed, jump height and fall resistance.");
    AddSkill(___m_skills, ExploreSkill, "Exploration", Skills.SkillType.Sneak, "Uncovering new map increases your discovery radius.");
    AddSkill(___m_skills, MiningSkill, "Mining", Skills.SkillType.Pickaxes, "Fewer hits per ore, with a chance to shatter the whole vein in one strike.");
    AddSkill(___m_skills, VitalitySkill, "Vitality", Skills.SkillType.Blocking, "Recovering health trains the body, raising maximum health and stamina.");
    AddSkill(___m_skills, WoodSkill, "Lumberjack", Skills.SkillType.WoodCutting, "Fewer swings per tree, with a chance to fell it in one strike.");
    AddSkill(___m_skills, CraftSkill, "Crafting", Skills.SkillType.Crafting, "Crafting and building cost fewer resources.");
    AddSkill(___m_skills, StrengthSkill, "Strength", Skills.SkillType.Clubs, "Physical effort builds strength, increasing how much you can carry.");
  }

  /// <summary>
  /// Builds one SkillDef and registers its display name. The icon is taken from the existing
  /// definition of iconFrom; if that skill is not in the list, the icon is null. The name is added
  /// under "skill_" plus the numeric ID.
  /// </summary>
  static void AddSkill(List<Skills.SkillDef> defs, Skills.SkillType type, string name, Skills.SkillType iconFrom, string description)
  {
    defs.Add(new Skills.SkillDef
    {
      m_skill = type,
      m_description = description,
      m_icon = defs.Find(s => s.m_skill == iconFrom)?.m_icon,
      m_increseStep = 1f
    });
    // AddWord is looked up by reflection on every call and invoked on Localization.instance as it
    // stands when Skills wakes.
    AccessTools.Method(typeof(Localization), "AddWord").Invoke(Localization.instance, new object[] { "skill_" + ((int)type).ToString(), name });
  }

  /// <summary>
  /// Postfix on IsSkillValid: ORs in a match against the seven custom IDs, so they count as valid
  /// while every other type keeps the game's own answer.
  /// </summary>
  [HarmonyPatch(typeof(Skills), "IsSkillValid")]
  [HarmonyPostfix]
  static void KeepOnLoad(Skills.SkillType __0, ref bool __result)
  {
    __result |= __0 == AgilitySkill || __0 == ExploreSkill || __0 == MiningSkill || __0 == VitalitySkill
      || __0 == WoodSkill || __0 == CraftSkill || __0 == StrengthSkill;
  }

  /// <summary>
  /// Postfix on every RaiseSkill call. Run and Jump XP also raise Agility by XpMultiplier; that
  /// nested RaiseSkill re-enters this postfix with AgilitySkill, which is neither Run nor Jump, so
  /// the agility branch does not repeat. Raises of skills that Strength counts as effort are
  /// reported to Strength.Effort.
  /// </summary>
  [HarmonyPatch(typeof(Skills), "RaiseSkill")]
  [HarmonyPostfix]
  static void GainXp(Skills __instance, Skills.SkillType __0)
  {
    if (__0 == Skills.SkillType.Run || __0 == Skills.SkillType.Jump)
      __instance.RaiseSkill(AgilitySkill, xpRate.Value);
    if (Strength.IsEffortSkill(__0))
      Strength.Effort();
  }

  /// <summary>
  /// Prefix on Character.Damage that shrinks fall damage for the local player only, by scaling the
  /// hit in place before the game applies it.
  /// </summary>
  [HarmonyPatch(typeof(Character), "Damage")]
  [HarmonyPrefix]
  static void FallResist(Character __instance, HitData __0)
  {
    if (__0.m_hitType != HitData.HitType.Fall || __instance != Player.m_localPlayer) return;

    float factor = __instance.GetSkillFactor(AgilitySkill);
    // The reduction is floored at 0 so a MaxFallDamageReduction above 1 cannot make damage
    // negative, then divided by the jump multiplier. At factor 1 with 0.8 and 0.35: 0.2 / 1.35 ≈
    // 0.148, so 100 fall damage becomes about 14.8; at factor 0 damage is unchanged.
    float reduction = Mathf.Max(0f, 1f - factor * maxFall.Value);
    __0.m_damage.m_damage *= reduction / (1f + factor * maxJump.Value);
  }

  /// <summary>
  /// Repairs everything repairable in one go whenever the inventory GUI updates its repair state,
  /// reusing the game's single-item repair through reflection.
  /// </summary>
  static class Repair
  {
    [HarmonyPatch(typeof(InventoryGui), "UpdateRepair")]
    [HarmonyPostfix]
    static void RepairAll(InventoryGui __instance)
    {
      if (!autoRepair.Value) return;
      // Repeats while HaveRepairableItems reports something left, calling RepairOneItem each pass;
      // the 64-pass cap ends the loop even if that check keeps returning true.
      for (int i = 0; i < 64 && (bool)HaveRepairable.Invoke(__instance, null); i++)
        RepairOne.Invoke(__instance, null);
    }

    /// <summary>
    /// AccessTools.Method yields null when a method is not found; Awake checks both fields before
    /// patching this class.
    /// </summary>
    internal static readonly MethodInfo RepairOne = AccessTools.Method(typeof(InventoryGui), "RepairOneItem");
    internal static readonly MethodInfo HaveRepairable = AccessTools.Method(typeof(InventoryGui), "HaveRepairableItems");
  }

  // Flutuação sem depender de assembly privado: usa o componente Floating
  // do próprio jogo.
  static class Float
  {
    /// <summary>
    /// Count of prefabs changed in the latest ApplyAll, used only for the log line.
    /// </summary>
    static int added;

    /// <summary>
    /// Low priority makes this postfix run after higher-priority postfixes on the same method, so
    /// items they add to m_items are already there.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Low)]
    static void OnDbAwake(ObjectDB __instance)
    {
      ApplyAll(__instance);
    }

    /// <summary>
    /// The pass runs again after a copy; prefabs that already have Floating are skipped, so repeat
    /// passes never add a second component.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Low)]
    static void OnDbCopied(ObjectDB __instance)
    {
      ApplyAll(__instance);
    }

    static void ApplyAll(ObjectDB db)
    {
      try
      {
        // Disabled, or no database or item list: nothing changes. The flag is read live, but
        // prefabs changed earlier keep their component.
        if (!floatItems.Value || db?.m_items == null) return;

        added = 0;
        foreach (GameObject go in db.m_items)
        {
          // Null entries and prefabs that already float, from an earlier pass or from the game,
          // are skipped.
          if (go == null || go.GetComponent<Floating>() != null) continue;

          Rigidbody rb = go.GetComponent<Rigidbody>();
          // Only prefabs with a Rigidbody get the component.
          if (rb == null) continue;

          // Sem colisor no prefab não tem nada para encostar na água
          if (go.GetComponentInChildren<Collider>() == null) continue;

          Floating element = go.AddComponent<Floating>();
          // Every added component gets the same fixed water level offset.
          element.m_waterLevelOffset = 0.7f;
          // Assigning centerOfMass stores an explicit value on the Rigidbody, with any axis below
          // -1 reset to 0 by Normalize.
          rb.centerOfMass = Normalize(rb.centerOfMass);
          added++;
        }
        if (added > 0) Debug.Log($"[QOL TORDETOR] {added} itens passam a boiar");
      }
      catch (Exception err)
      {
        Debug.LogWarning($"[QOL TORDETOR] falha ao fazer os itens boiarem: {err.Message}");
      }
    }

    /// <summary>
    /// Resets each axis below -1 to 0 and leaves the others: (0.2, -1.5, -0.5) becomes (0.2, 0,
    /// -0.5). Exactly -1 is kept.
    /// </summary>
    static Vector3 Normalize(Vector3 mass)
    {
      if (mass.x < -1f) mass.x = 0f;
      if (mass.y < -1f) mass.y = 0f;
      if (mass.z < -1f) mass.z = 0f;
      return mass;
    }
  }
}
}
