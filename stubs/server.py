# A plain stand-in for the game's HTTP server, for running and testing the client here.
# Keeps players, horses, items, market, auctions, friends, notes and wild horses in memory and
# computes every answer from the requests it got. Start: python3 stubs/server.py PORT
# (listens on 127.0.0.1:PORT). GET takes a query string, POST a JSON object body; the session
# token comes as "Authorization: Bearer <token>". Times sent to the client are seconds.
import datetime
import hashlib
import json
import random
import secrets
import sys
import threading
import time
import traceback
from collections import Counter
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qsl

YEAR = 7 * 86400            # one horse year passes in a real week
PREGNANCY = 2 * 86400       # the client says: "the foal arrives in 2 days"
VISIT = 3 * 3600            # "Send to visit (3 h)"
HOOF_WAIT = 12 * 3600
CARE_PER_DAY, GIFTS_PER_DAY, CARE_REWARD = 20, 3, 2
GENE_TEST = 25

PRICES = {"hay": 2, "oats": 4, "carrot": 3, "mineral": 8, "sugar": 2}
UPGRADES = {"autowater": 400, "haynet": 250, "lasso": 150}
RARITIES = {"common": ("Gewöhnlich", "Common", "#7A7A7A"), "rare": ("Selten", "Rare", "#3A7BD5"),
            "epic": ("Episch", "Epic", "#9A4CD0"), "legendary": ("Legendär", "Legendary", "#E0A020")}
# id: (de, en, slot, style, color, rarity, shop price or 0 when only found / auctioned)
TACK = {
    "halter_red": ("Rotes Halfter", "Red halter", "head", "halter", "#C0392B", "common", 40),
    "halter_blue": ("Blaues Halfter", "Blue halter", "head", "halter", "#2F6FB0", "common", 40),
    "bridle_brown": ("Braune Trense", "Brown bridle", "head", "bridle", "#6E4429", "common", 80),
    "bridle_show": ("Showtrense", "Show bridle", "head", "show", "#2A2226", "rare", 0),
    "bridle_western": ("Westernzaum", "Western bridle", "head", "western", "#8A5A32", "rare", 0),
    "flower_crown": ("Blumenkranz", "Flower crown", "head", "flowers", "#E07AA0", "epic", 0),
    "saddle_english": ("Vielseitigkeitssattel", "All-purpose saddle", "saddle", "english", "#6E4429", "common", 150),
    "saddle_black": ("Schwarzer Sattel", "Black saddle", "saddle", "english", "#2A2226", "common", 170),
    "saddle_western": ("Westernsattel", "Western saddle", "saddle", "western", "#9A6A3A", "rare", 0),
    "saddle_racing": ("Rennsattel", "Racing saddle", "saddle", "racing", "#D8D0C4", "rare", 0),
    "saddle_parade": ("Paradesattel", "Parade saddle", "saddle", "parade", "#D8A93A", "legendary", 0),
    "pad_blue": ("Blaue Schabracke", "Blue saddle pad", "pad", "plain", "#2F5FAE", "common", 35),
    "pad_green": ("Grüne Schabracke", "Green saddle pad", "pad", "plain", "#3E8A4A", "common", 35),
    "pad_fleece": ("Fellschabracke", "Fleece pad", "pad", "fleece", "#E2DCD0", "rare", 0),
    "pad_crest": ("Wappenschabracke", "Crest pad", "pad", "crest", "#7A1E2E", "epic", 0),
    "blanket_blue": ("Blaue Decke", "Blue blanket", "blanket", "plain", "#2F5FAE", "common", 60),
    "blanket_red": ("Rote Decke", "Red blanket", "blanket", "plain", "#A83232", "common", 60),
    "blanket_tartan": ("Karodecke", "Tartan blanket", "blanket", "tartan", "#3A5A3A", "rare", 0),
    "blanket_stars": ("Sternendecke", "Starry blanket", "blanket", "stars", "#1E2A5A", "epic", 0),
    "blanket_aurora": ("Polarlichtdecke", "Aurora blanket", "blanket", "aurora", "#173A5A", "legendary", 0),
    "boots_black": ("Schwarze Gamaschen", "Black boots", "legs", "boots", "#2A2226", "common", 45),
    "wraps_blue": ("Blaue Bandagen", "Blue wraps", "legs", "wraps", "#4A7AC8", "common", 30),
    "bells_gold": ("Glöckchen", "Little bells", "legs", "bells", "#E8C04A", "epic", 0),
}
SLOTS = ("head", "saddle", "pad", "blanket", "legs")
TYPES = {"warmblood": ("Warmblut", "Warmblood", 158, 178), "thoroughbred": ("Vollblut", "Thoroughbred", 155, 172),
         "pony": ("Pony", "Pony", 118, 148), "draft": ("Kaltblut", "Draft horse", 160, 180)}
TEMPERS = ("calm", "curious", "playful", "stubborn", "gentle")
MARE_NAMES = ("Bella", "Luna", "Stella", "Fina", "Mira", "Nala", "Kira", "Lotte", "Wilma", "Sina", "Ronja", "Elsa")
STALLION_NAMES = ("Max", "Sturm", "Falko", "Donner", "Apollo", "Milo", "Rocky", "Jasper", "Orkan", "Balu", "Amigo", "Nero")
NPC_STABLES = ("Gestüt Lindenhof", "Hof Birkengrund", "Sonnenweide")

MSG = {
    "login": ("Name oder Passwort ist falsch.", "Wrong name or password."),
    "taken": ("Dieser Name ist schon vergeben.", "That name is already taken."),
    "name": ("Der Name muss 2 bis 20 Zeichen lang sein.", "The name must be 2 to 20 characters long."),
    "pass": ("Bitte gib ein Passwort ein.", "Please enter a password."),
    "horse": ("Pferd nicht gefunden.", "Horse not found."),
    "coins": ("Nicht genug Hufeisen.", "Not enough horseshoes."),
    "stock": ("Davon hast du nichts mehr im Lager.", "You have none of that in storage."),
    "act": ("Unbekannte Pflege.", "Unknown care action."),
    "hoof": ("Die Hufe wurden gerade erst gemacht.", "The hooves were just done."),
    "item": ("Unbekannter Artikel.", "Unknown item."),
    "owned": ("Das hast du schon.", "You already own that."),
    "slots": ("Deine Weide ist voll – vergrößere sie im Laden.", "Your pasture is full – expand it in the shop."),
    "busy": ("Das Pferd ist gerade im Verkauf, auf Auktion oder zu Besuch.", "The horse is for sale, at auction or visiting."),
    "tack": ("Das Pferd muss erst alle Ausrüstung ablegen.", "The horse must take off all tack first."),
    "price": ("Ungültiger Preis.", "Invalid price."),
    "listing": ("Angebot nicht gefunden.", "Listing not found."),
    "own": ("Das ist dein eigenes Angebot.", "That is your own listing."),
    "auction": ("Auktion nicht gefunden.", "Auction not found."),
    "bid": ("Das Gebot ist zu niedrig.", "The bid is too low."),
    "nobuyout": ("Diese Auktion hat keinen Sofortkauf.", "This auction has no buyout."),
    "hasbids": ("Es gibt schon Gebote.", "There are bids already."),
    "lead": ("Du führst schon.", "You are already leading."),
    "adult": ("Das Pferd ist noch zu jung.", "The horse is too young."),
    "mare": ("Bitte eine eigene Stute wählen.", "Pick one of your mares."),
    "stud": ("Nur eigene erwachsene Hengste können Deckhengst sein.", "Only your own adult stallions can be studs."),
    "stallion": ("Dieser Hengst steht nicht zur Verfügung.", "That stallion is not available."),
    "preg": ("Die Stute ist schon tragend.", "The mare is already in foal."),
    "rest": ("Das Pferd muss sich noch ausruhen.", "The horse still needs rest."),
    "tested": ("Dieses Pferd ist schon getestet.", "This horse is already tested."),
    "code": ("Unbekannter Freundescode.", "Unknown friend code."),
    "self": ("Das ist dein eigener Code.", "That is your own code."),
    "already": ("Ihr seid schon Freunde.", "You are friends already."),
    "friend": ("Das ist nicht dein Freund.", "That is not one of your friends."),
    "request": ("Keine Anfrage gefunden.", "No such request."),
    "gifts": ("Heute keine Geschenke mehr.", "No gifts left today."),
    "guest": ("Dieses Pferd ist nicht bei dir zu Besuch.", "This horse is not visiting you."),
    "wild": ("Das Wildpferd ist weg.", "The wild horse is gone."),
    "lasso": ("Du brauchst ein Lasso.", "You need a lasso."),
    "sugar": ("Du brauchst 3 Zuckerwürfel.", "You need 3 sugar cubes."),
    "muck": ("Hier gibt es nichts auszumisten.", "There is nothing to muck out."),
    "manure": ("Du hast keinen Mist.", "You have no manure."),
    "rename": ("Der Name muss 1 bis 20 Zeichen lang sein.", "The name must be 1 to 20 characters long."),
    "slot": ("Unbekannter Ausrüstungsplatz.", "Unknown tack slot."),
    "lang": ("Sprache muss de oder en sein.", "Language must be de or en."),
    "path": ("Unbekannter Pfad.", "Unknown path."),
}


class Fail(Exception):
    def __init__(self, key, status=400):
        super().__init__(key)
        self.key, self.status = key, status


def need(cond, key, status=400):
    if not cond:
        raise Fail(key, status)


# ------------------------------------------------------------------ world state (memory only)
LOCK = threading.Lock()
PLAYERS = {}        # id -> player
TOKENS = {}         # token -> player id
HORSES = {}         # id -> horse (owner None: dealer stock, pedigree ancestors, NPC show horses)
MARKET = {}         # mid -> {mid, horse, price, seller}
AUCTIONS = {}       # id -> lot
FRIENDS = set()     # frozenset({a, b})
REQUESTS = set()    # (from, to)
SHOW = {"week": "", "entries": {}, "last": None}
IDS = Counter()
RND = random.Random()


def nid(kind):
    IDS[kind] += 1
    return IDS[kind]


def now():
    return time.time()


def today():
    return time.strftime("%Y-%m-%d", time.gmtime())


def week_key(t=None):
    y, w, _ = datetime.datetime.utcfromtimestamp(t or now()).isocalendar()
    return "%d-W%02d" % (y, w)


def week_ends_in():
    d = datetime.datetime.utcnow()
    monday = (d - datetime.timedelta(days=d.weekday())).replace(hour=0, minute=0, second=0, microsecond=0)
    return int((monday + datetime.timedelta(days=7) - d).total_seconds())


def num(a, k, default=0):
    v = a.get(k)
    if v is None or v == "":
        return default
    if isinstance(v, bool):
        return int(v)
    try:
        return int(float(v))
    except (TypeError, ValueError):
        return default


# ------------------------------------------------------------------ genetics and looks
# locus: (recessive allele, frequency of the dominant allele, which is written like the locus)
LOCI = {"E": ("e", .6), "A": ("a", .6), "Cr": ("n", .1), "D": ("n", .06), "G": ("n", .1), "Z": ("n", .05),
        "Ch": ("n", .03), "Rn": ("n", .05), "To": ("n", .08), "Sb": ("n", .08), "Lp": ("n", .05),
        "P": ("n", .3), "F": ("f", .7), "Sty": ("n", .3)}
BASE = {  # (base, cream copies): (de, en, body, mane)
    ("chestnut", 0): ("Fuchs", "Chestnut", "#A5532B", "#8A3F1E"), ("bay", 0): ("Brauner", "Bay", "#8B4A26", "#1E1614"),
    ("black", 0): ("Rappe", "Black", "#231C1A", "#161111"), ("chestnut", 1): ("Palomino", "Palomino", "#D9A85A", "#F3E8CF"),
    ("bay", 1): ("Buckskin", "Buckskin", "#C9A063", "#231A16"), ("black", 1): ("Smoky Black", "Smoky black", "#3A2E28", "#211A17"),
    ("chestnut", 2): ("Cremello", "Cremello", "#F1E6CF", "#F6EEDD"), ("bay", 2): ("Perlino", "Perlino", "#EEDDBE", "#E0C8A4"),
    ("black", 2): ("Smoky Cream", "Smoky cream", "#E4D2B8", "#D6C0A0")}
SPOTS = {"leopard": ("Tiger", "leopard"), "fewspot": ("Wenigpunkt", "few spot"),
         "blanket": ("Schabrackentiger", "blanket"), "snowcap": ("Schneekappe", "snowcap")}


def sort_pair(k, pair):
    return sorted(pair, key=lambda x: x != k)


def random_genes(rnd=RND):
    return {k: sort_pair(k, [k if rnd.random() < p else r for _ in range(2)]) for k, (r, p) in LOCI.items()}


def child_genes(a, b, rnd=RND):
    return {k: sort_pair(k, [rnd.choice(a[k]), rnd.choice(b[k])]) for k in LOCI}


def cnt(g, k):
    return g[k].count(k)


def base_of(g):
    return "chestnut" if not cnt(g, "E") else ("bay" if cnt(g, "A") else "black")


def spot_pattern(g):
    lp, p = cnt(g, "Lp"), cnt(g, "P") > 0
    return "none" if lp == 0 else ("leopard" if p else "blanket") if lp == 1 else ("fewspot" if p else "snowcap")


def color_name(g):
    base, cr = base_of(g), cnt(g, "Cr")
    de, en = BASE[(base, cr)][:2]
    if base == "chestnut" and cr == 0 and cnt(g, "F") == 0:
        de, en = "Lichtfuchs", "Flaxen chestnut"
    if cnt(g, "D") and cr == 0:
        de, en = {"chestnut": ("Rotfalbe", "Red dun"), "bay": ("Braunfalbe", "Bay dun"), "black": ("Mausfalbe", "Grullo")}[base]
    pre = [(w_de, w_en) for on, w_de, w_en in ((cnt(g, "Ch"), "Champagne-", "Champagne"),
                                                 (cnt(g, "Z") and base != "chestnut", "Silber-", "Silver"),
                                                 (cnt(g, "D") and cr, "Falben-", "Dun")) if on]
    for w_de, w_en in reversed(pre):
        de, en = w_de + de, w_en + " " + en[0].lower() + en[1:]
    if cnt(g, "G"):
        de, en = "Schimmel (%s)" % de, "Grey (%s)" % (en[0].lower() + en[1:])
    for on, w in ((cnt(g, "Rn"), ("Stichelhaar", "roan")), (cnt(g, "To"), ("Tobiano", "tobiano")),
                  (cnt(g, "Sb"), ("Sabino", "sabino")), (spot_pattern(g) != "none", SPOTS.get(spot_pattern(g)))):
        if on:
            de, en = de + " " + w[0], en + " " + w[1]
    return {"de": de, "en": en}


def rarity(g):
    return (3 * bool(cnt(g, "Ch")) + 2 * bool(cnt(g, "Z") and base_of(g) != "chestnut") + 2 * bool(cnt(g, "D"))
            + cnt(g, "Cr") + 2 * bool(cnt(g, "To")) + cnt(g, "Sb") + bool(cnt(g, "Rn"))
            + 3 * (spot_pattern(g) != "none") + (base_of(g) == "chestnut" and cnt(g, "F") == 0))


def mix(a, b, t):
    ca, cb = [int(a[i:i + 2], 16) for i in (1, 3, 5)], [int(b[i:i + 2], 16) for i in (1, 3, 5)]
    return "#%02X%02X%02X" % tuple(round(x + (y - x) * t) for x, y in zip(ca, cb))


def look(h):
    g, t = h["genes"], h["traits"]
    base, cr = base_of(g), cnt(g, "Cr")
    body, mane = BASE[(base, cr)][2:]
    points = body if base == "chestnut" else mane
    eye, muzzle = ("#6A8AA8" if cr == 2 else "#2A1D18"), "#3A2C2A"
    if base == "chestnut" and cr == 0 and cnt(g, "F") == 0:
        mane = "#E8D3A0"
    if cnt(g, "Z") and base != "chestnut":
        mane, points = "#D8D0C4", ("#6A4A3A" if base == "bay" else "#4A3028")
        body = "#4A3028" if base == "black" and cr == 0 else body
    if cnt(g, "Ch"):
        body, mane, points = mix(body, "#D8B070", .5), mix(mane, "#D8B070", .4), mix(points, "#D8B070", .5)
        eye, muzzle = "#8A7A3A", "#B08A7A"
    if cnt(g, "D"):
        body = mix(body, "#E0C8A0", .3)
    return {"body": body, "mane": mane, "points": points, "eye": eye, "muzzle": muzzle,
            "dun": bool(cnt(g, "D")), "sooty": bool(cnt(g, "Sty")), "roan": bool(cnt(g, "Rn")),
            "tob": bool(cnt(g, "To")), "feather": h["type"] == "draft", "sab": cnt(g, "Sb"), "face": h["face"],
            "grey": round(min(1.0, age(h) / 8), 2) if cnt(g, "G") else 0, "lp": spot_pattern(g), "type": h["type"],
            "size": round(t["size"] / 100, 2), "build": round(t["build"] / 100, 2), "maneLen": round(t["mane"] / 100, 2),
            "seed": h["seed"], "legs": list(h["legs"])}


def odds(mare, stallion):
    rnd, n = random.Random(mare["id"] * 100003 + stallion["id"]), 3000
    c = Counter()
    for _ in range(n):
        name = color_name(child_genes(mare["genes"], stallion["genes"], rnd))
        c[(name["de"], name["en"])] += 1
    return [{"pct": round(100 * k / n), "de": de, "en": en} for (de, en), k in c.most_common() if 100 * k / n >= .5]


# ------------------------------------------------------------------ horses
def age(h):
    return max(0.0, (now() - h["born"]) / YEAR)


def value(h):
    t = h["traits"]
    v = 200 + 3 * (t["speed"] + t["stamina"]) + 60 * rarity(h["genes"]) + (50 if h["tested"] else 0)
    a = age(h)
    v *= 0.7 if a < 3 else 0.6 if a > 16 else 1
    return int(round(v / 5) * 5)


def clamp(v, lo=0, hi=100):
    return max(lo, min(hi, v))


def new_horse(owner, sex, years, name=None, genes=None, traits=None, htype=None, dam=0, sire=0, breeder="", rnd=RND):
    if traits is None:
        traits = {k: rnd.randint(25, 85) for k in ("speed", "stamina", "size", "build", "mane")}
    htype = htype or rnd.choices(list(TYPES), (45, 20, 20, 15))[0]
    h = {"id": nid("horse"), "owner": owner, "sex": sex, "born": now() - years * YEAR,
         "name": name or rnd.choice(STALLION_NAMES if sex else MARE_NAMES), "genes": genes or random_genes(rnd),
         "traits": traits, "type": htype, "temper": rnd.choice(TEMPERS), "seed": rnd.randint(1, 99999),
         "face": rnd.choices((0, 1, 2, 3), (50, 25, 15, 10))[0],
         "legs": [rnd.choices((0, 1, 2, 3), (55, 20, 15, 10))[0] for _ in range(4)],
         "deco": {}, "needs": {"hunger": 80, "thirst": 80, "clean": 70, "mood": 75, "health": 90, "bond": 30},
         "t": now(), "dam": dam, "sire": sire, "tested": False, "breeder": breeder, "preg": None,
         "rest_until": 0, "studFee": -1, "hoof_next": 0, "visit": None}
    HORSES[h["id"]] = h
    return h


def foal_of(mare, stallion, owner, breeder):
    traits = {k: clamp((mare["traits"][k] + stallion["traits"][k]) // 2 + RND.randint(-8, 8), 5)
              for k in mare["traits"]}
    f = new_horse(owner, RND.randint(0, 1), 0, genes=child_genes(mare["genes"], stallion["genes"]), traits=traits,
                  htype=RND.choice((mare["type"], stallion["type"])), dam=mare["id"], sire=stallion["id"],
                  breeder=breeder)
    f["face"] = RND.choice((mare["face"], stallion["face"], f["face"]))
    f["needs"]["bond"] = 40
    return f


def herd(pid):
    return sorted((h for h in HORSES.values() if h["owner"] == pid), key=lambda h: h["id"])


def listing_of(hid):
    return next((m for m in MARKET.values() if m["horse"] == hid), None)


def lot_of(hid):
    return next((a for a in AUCTIONS.values() if a.get("horse") == hid), None)


def busy(h):
    return h["visit"] is not None or listing_of(h["id"]) or lot_of(h["id"])


def pname(pid, dealer=""):
    return PLAYERS[pid]["name"] if pid in PLAYERS else dealer


def horse_view(h):
    t, a = now(), age(h)
    v = {"id": h["id"], "name": h["name"], "sex": h["sex"], "age": round(a, 3), "adult": a >= 3, "foal": a < 3,
         "look": look(h), "deco": dict(h["deco"]), "needs": {k: round(x) for k, x in h["needs"].items()},
         "dam": h["dam"], "sire": h["sire"], "color": color_name(h["genes"]),
         "type": dict(zip(("de", "en"), TYPES[h["type"]][:2])), "temper": h["temper"],
         "height": round(TYPES[h["type"]][2] + (TYPES[h["type"]][3] - TYPES[h["type"]][2]) * h["traits"]["size"] / 100),
         "value": value(h), "tested": h["tested"], "pregLeft": int(h["preg"]["until"] - t) if h["preg"] else -1,
         "breedLeft": max(0, int(h["rest_until"] - t)), "studFee": h["studFee"],
         "hoofLeft": max(0, int(h["hoof_next"] - t)), "selling": listing_of(h["id"]) is not None,
         "auction": lot_of(h["id"]) is not None, "speed": h["traits"]["speed"], "stamina": h["traits"]["stamina"]}
    if h["visit"]:
        v["visiting"] = {"id": h["visit"]["to"], "name": pname(h["visit"]["to"]), "left": max(0, int(h["visit"]["until"] - t))}
    return v


def own_horse(p, a, key="horse"):
    h = HORSES.get(num(a, key))
    need(h is not None and h["owner"] == p["id"], "horse", 404)
    return h


def free_slot(p):
    need(len(herd(p["id"])) < p["slots"], "slots")


# ------------------------------------------------------------------ players
def hash_pw(salt, pw):
    return hashlib.sha256((salt + pw).encode()).hexdigest()


def note(pid, de, en):
    p = PLAYERS.get(pid)
    if p:
        p["notes"].insert(0, {"id": nid("note"), "de": de, "en": en, "seen": False})
        del p["notes"][30:]


def give(p, item, n=1):
    p["stock"][item] = p["stock"].get(item, 0) + n
    if item in TACK and item not in p["found"]:
        p["found"].append(item)


def new_code():
    while True:
        c = "".join(RND.choice("ABCDEFGHJKLMNPQRSTUVWXYZ23456789") for _ in range(6))
        if all(p["code"] != c for p in PLAYERS.values()):
            return c


def new_player(name, pw, lang):
    salt = secrets.token_hex(8)
    p = {"id": nid("player"), "name": name, "salt": salt, "pw": hash_pw(salt, pw), "lang": lang, "coins": 500,
         "stock": {"hay": 10, "oats": 5, "carrot": 5, "mineral": 2, "sugar": 3, "manure": 0},
         "trough": 80, "poops": 2, "poop_acc": 0.0, "day": today(), "careLeft": CARE_PER_DAY,
         "giftsLeft": GIFTS_PER_DAY, "slots": 5, "slotPrice": 300, "code": new_code(), "notes": [], "found": [],
         "wild": None, "wild_next": now(), "t": now(), "seen_at": now()}
    PLAYERS[p["id"]] = p
    for item in ("halter_red", "halter_red", "blanket_blue"):
        give(p, item)
    stable = RND.choice(NPC_STABLES)
    founders = []
    for sex, years in ((0, 6.5), (1, 8.2)):
        sire = new_horse(None, 1, years + 7, breeder=stable)
        dam = new_horse(None, 0, years + 6, breeder=stable)
        h = new_horse(p["id"], sex, years, genes=child_genes(dam["genes"], sire["genes"]), dam=dam["id"],
                      sire=sire["id"], breeder=stable)
        h["needs"]["bond"] = 50
        founders.append(h)
    mare, stallion = founders
    mare["deco"] = {"head": "halter_red"}
    p["stock"]["halter_red"] -= 1
    foal = foal_of(mare, stallion, p["id"], name)
    foal["born"] = now() - 0.5 * YEAR
    note(p["id"], "Willkommen auf deinem Hof, %s! %s hat ein Fohlen: %s." % (name, mare["name"], foal["name"]),
         "Welcome to your ranch, %s! %s has a foal: %s." % (name, mare["name"], foal["name"]))
    return p


def login(p):
    tok = secrets.token_hex(16)
    TOKENS[tok] = p["id"]
    return {"token": tok, "name": p["name"]}


# ------------------------------------------------------------------ time passing
def settle():
    t = now()
    day = today()
    by_owner = {}
    for h in list(HORSES.values()):
        if h["owner"] is not None:
            by_owner.setdefault(h["owner"], []).append(h)
        if h["preg"] and t >= h["preg"]["until"]:
            sire = HORSES.get(h["preg"]["sire"], h)
            h["preg"], h["rest_until"] = None, t + 86400
            if h["owner"] in PLAYERS:
                f = foal_of(h, sire, h["owner"], pname(h["owner"]))
                note(h["owner"], "%s hat ein Fohlen bekommen: %s!" % (h["name"], f["name"]),
                     "%s had a foal: %s!" % (h["name"], f["name"]))
        if h["visit"] and t >= h["visit"]["until"]:
            h["visit"] = None
            note(h["owner"], "%s ist wieder zu Hause." % h["name"], "%s is back home." % h["name"])
    for p in PLAYERS.values():
        if p["day"] != day:
            p["day"], p["careLeft"], p["giftsLeft"] = day, CARE_PER_DAY, GIFTS_PER_DAY
        hours = (t - p["t"]) / 3600
        p["t"] = t
        mine = by_owner.get(p["id"], [])
        if p["stock"].get("autowater"):
            p["trough"] = 100
        home = [h for h in mine if not h["visit"]]
        p["poop_acc"] += hours * len(home) / 4
        p["poops"] = min(30, p["poops"] + int(p["poop_acc"]))
        p["poop_acc"] -= int(p["poop_acc"])
        for h in mine:
            hh = (t - h["t"]) / 3600
            h["t"] = t
            n = h["needs"]
            for k, rate in (("hunger", 3), ("thirst", 5), ("clean", 2), ("mood", 1.5), ("bond", .3)):
                n[k] = clamp(n[k] - rate * hh)
            if n["hunger"] < 25 or n["thirst"] < 25:
                n["mood"] = clamp(n["mood"] - 2 * hh)
            n["health"] = clamp(n["health"] + (-1 if min(n["hunger"], n["thirst"]) < 10 else .5) * hh)
            if not h["visit"] and n["thirst"] < 60 and p["trough"] > 0:
                units = min(p["trough"], int((100 - n["thirst"]) // 4))
                n["thirst"], p["trough"] = clamp(n["thirst"] + 4 * units), p["trough"] - units
            while p["stock"].get("haynet") and not h["visit"] and n["hunger"] < 50 and p["stock"].get("hay", 0) > 0:
                n["hunger"], p["stock"]["hay"] = clamp(n["hunger"] + 45), p["stock"]["hay"] - 1
    for lot in [a for a in AUCTIONS.values() if a["end"] <= t]:
        finish_lot(lot)
    if SHOW["week"] != week_key():
        judge_show()


# ------------------------------------------------------------------ market, auctions, show
def transfer(h, to):
    h["owner"], h["studFee"], h["visit"], h["t"] = to, -1, None, now()
    SHOW["entries"] = {k: v for k, v in SHOW["entries"].items() if v != h["id"]}


def lot_title(lot):
    if lot.get("horse"):
        n = HORSES[lot["horse"]]["name"]
        return n, n
    d = TACK[lot["item"]]
    return "%d× %s" % (lot["n"], d[0]), "%d× %s" % (lot["n"], d[1])


def finish_lot(lot, by_buyout=False):
    AUCTIONS.pop(lot["id"], None)
    de, en = lot_title(lot)
    seller, winner = PLAYERS.get(lot["seller"]), PLAYERS.get(lot["bidder"])
    if winner is None:
        if seller and lot.get("item"):
            give(seller, lot["item"], lot["n"])
        note(lot["seller"], "Für %s gab es kein Gebot." % de, "Nobody bid on %s." % en)
        return
    if lot.get("horse"):
        transfer(HORSES[lot["horse"]], winner["id"])
    else:
        give(winner, lot["item"], lot["n"])
    if seller:
        seller["coins"] += lot["bid"]
        note(seller["id"], "%s wurde für %d Hufeisen versteigert." % (de, lot["bid"]),
             "%s sold at auction for %d horseshoes." % (en, lot["bid"]))
    if not by_buyout:
        note(winner["id"], "Du hast die Auktion gewonnen: %s." % de, "You won the auction: %s." % en)


def lot_min(lot):
    return lot["bid"] + max(1, lot["bid"] // 20) if lot["bids"] else lot["start"]


def show_score(h):
    n = h["needs"]
    return rarity(h["genes"]) * 10 + n["bond"] * .4 + n["health"] * .3 + n["clean"] * .3 + RND.random() * 10


def judge_show():
    entries = [(HORSES[hid], pid) for pid, hid in SHOW["entries"].items() if hid in HORSES]
    if entries:
        ranked = sorted(entries, key=lambda e: -show_score(e[0]))
        prizes = ((300, "epic"), (150, "rare"), (75, "rare"))
        for place, (h, pid) in enumerate(ranked[:3], 1):
            coins, rar = prizes[place - 1]
            item = RND.choice([k for k, d in TACK.items() if d[5] == rar])
            if pid in PLAYERS:
                PLAYERS[pid]["coins"] += coins
                give(PLAYERS[pid], item)
                note(pid, "%s wurde %d. in der Pferdeschau! +%d Hufeisen und %s." % (h["name"], place, coins, TACK[item][0]),
                     "%s placed #%d at the horse show! +%d horseshoes and %s." % (h["name"], place, coins, TACK[item][1]))
        top = [dict(horse_view(h), place=i, owner=pname(pid)) for i, (h, pid) in enumerate(ranked[:6], 1)]
        SHOW["last"] = {"week": SHOW["week"], "top": top}
    SHOW["week"], SHOW["entries"] = week_key(), {}


def seed_world():
    """Dealer horses for the market and a finished show from last week, so those pages have data."""
    for _ in range(4):
        h = new_horse(None, RND.randint(0, 1), RND.uniform(3, 12), breeder=RND.choice(NPC_STABLES))
        mid = nid("market")
        MARKET[mid] = {"mid": mid, "horse": h["id"], "price": value(h), "seller": None}
    ranked = sorted((new_horse(None, RND.randint(0, 1), RND.uniform(4, 12)) for _ in range(6)), key=lambda h: -show_score(h))
    SHOW["last"] = {"week": week_key(now() - 7 * 86400),
                    "top": [dict(horse_view(h), place=i + 1, owner=NPC_STABLES[i % 3]) for i, h in enumerate(ranked)]}
    SHOW["week"] = week_key()


# ------------------------------------------------------------------ routes
ROUTES = {}


def route(path, auth=True):
    def deco(fn):
        ROUTES[path] = (fn, auth)
        return fn
    return deco


@route("/register", auth=False)
def r_register(p, a):
    name, pw = str(a.get("name") or "").strip(), str(a.get("pass") or "")
    need(2 <= len(name) <= 20, "name")
    need(pw, "pass")
    need(all(q["name"].lower() != name.lower() for q in PLAYERS.values()), "taken")
    return login(new_player(name, pw, a.get("lang") if a.get("lang") in ("de", "en") else "de"))


@route("/login", auth=False)
def r_login(p, a):
    name, pw = str(a.get("name") or "").strip(), str(a.get("pass") or "")
    q = next((q for q in PLAYERS.values() if q["name"].lower() == name.lower()), None)
    need(q is not None and hash_pw(q["salt"], pw) == q["pw"], "login")
    if a.get("lang") in ("de", "en"):
        q["lang"] = a["lang"]
    return login(q)


@route("/logout")
def r_logout(p, a, token=None):
    TOKENS.pop(token, None)
    return {}


@route("/tack", auth=False)
def r_tack(p, a):
    items = {k: {"de": d[0], "en": d[1], "slot": d[2], "style": d[3], "color": d[4], "rar": d[5], "price": d[6]}
             for k, d in TACK.items()}
    return {"items": items, "rar": {k: {"de": d[0], "en": d[1], "color": d[2]} for k, d in RARITIES.items()}}


@route("/state")
def r_state(p, a):
    guests = [dict(horse_view(h), owner=pname(h["owner"]), left=max(0, int(h["visit"]["until"] - now())))
              for h in HORSES.values() if h["visit"] and h["visit"]["to"] == p["id"]]
    me = {k: p[k] for k in ("id", "name", "coins", "lang", "trough", "poops", "careLeft", "giftsLeft", "slots",
                            "slotPrice", "code")}
    me["stock"], me["hay"] = dict(p["stock"]), p["stock"].get("hay", 0)
    return {"me": me, "horses": [horse_view(h) for h in herd(p["id"])], "guests": guests,
            "notes": [dict(n) for n in p["notes"]], "found": list(p["found"]), "prices": dict(PRICES),
            "upgrades": dict(UPGRADES), "deco": {k: d[6] for k, d in TACK.items() if d[6] > 0}}


@route("/seen")
def r_seen(p, a):
    for n in p["notes"]:
        n["seen"] = True
    return {}


@route("/lang")
def r_lang(p, a):
    need(a.get("lang") in ("de", "en"), "lang")
    p["lang"] = a["lang"]
    return {"lang": p["lang"]}


CARE = {"hay": {"hunger": 45}, "oats": {"hunger": 30, "mood": 10}, "carrot": {"bond": 8, "mood": 5},
        "mineral": {"health": 15}, "brush": {"clean": 25, "mood": 3, "bond": 2}, "hooves": {"health": 5, "clean": 5},
        "pet": {"mood": 8, "bond": 3}}


@route("/care")
def r_care(p, a):
    h, act = own_horse(p, a), a.get("act")
    need(act in CARE, "act")
    if act in PRICES:
        need(p["stock"].get(act, 0) > 0, "stock")
        p["stock"][act] -= 1
    if act == "hooves":
        need(now() >= h["hoof_next"], "hoof")
        h["hoof_next"] = now() + HOOF_WAIT
    for k, d in CARE[act].items():
        h["needs"][k] = clamp(h["needs"][k] + d)
    r = {"coins": 0, "needs": {k: round(x) for k, x in h["needs"].items()}}
    if p["careLeft"] > 0:
        p["careLeft"] -= 1
        p["coins"] += CARE_REWARD
        r["coins"] = CARE_REWARD
        if RND.random() < 0.06:
            rar = RND.choices(("rare", "epic", "legendary"), (70, 25, 5))[0]
            item = RND.choice([k for k, d in TACK.items() if d[5] == rar])
            give(p, item)
            r["found"] = item
    return r


@route("/guest/care")
def r_guest_care(p, a):
    h = HORSES.get(num(a, "horse"))
    need(h is not None and h["visit"] and h["visit"]["to"] == p["id"], "guest", 404)
    h["needs"]["mood"], h["needs"]["bond"] = clamp(h["needs"]["mood"] + 8), clamp(h["needs"]["bond"] + 1)
    return {"mood": round(h["needs"]["mood"])}


@route("/trough")
def r_trough(p, a):
    p["trough"] = 100
    return {"trough": 100}


@route("/muck")
def r_muck(p, a):
    need(p["poops"] > 0, "muck")
    n = clamp(num(a, "n", 1), 1, p["poops"])
    p["poops"] -= n
    give(p, "manure", n)
    return {"mucked": n, "poops": p["poops"], "manure": p["stock"]["manure"]}


@route("/sellmanure")
def r_sellmanure(p, a):
    n = p["stock"].get("manure", 0)
    need(n > 0, "manure")
    p["stock"]["manure"] = 0
    p["coins"] += 2 * n
    return {"sold": n, "earned": 2 * n}


@route("/gentest")
def r_gentest(p, a):
    h = own_horse(p, a)
    need(not h["tested"], "tested")
    need(p["coins"] >= GENE_TEST, "coins")
    p["coins"] -= GENE_TEST
    h["tested"] = True
    return {"tested": True}


def ancestor(hid, depth):
    h = HORSES.get(hid)
    if h is None:
        return None
    v = {"id": h["id"], "name": h["name"], "sex": h["sex"], "color": color_name(h["genes"])}
    if depth > 1:
        v["sire"], v["dam"] = ancestor(h["sire"], depth - 1), ancestor(h["dam"], depth - 1)
    return v


@route("/horse")
def r_horse(p, a):
    h = own_horse(p, a, "id")
    kids = [{"id": k["id"], "name": k["name"], "sex": k["sex"], "color": color_name(k["genes"])}
            for k in sorted(HORSES.values(), key=lambda k: -k["id"]) if h["id"] in (k["dam"], k["sire"])]
    gen = [{"k": k, "a": "/".join(h["genes"][k])} for k in LOCI] if h["tested"] else []
    return dict(horse_view(h), traits=dict(h["traits"]), breeder=h["breeder"], genotype=gen,
                sire=ancestor(h["sire"], 2), dam=ancestor(h["dam"], 2), kids=kids)


@route("/stud")
def r_stud(p, a):
    h = own_horse(p, a)
    need(h["sex"] == 1 and age(h) >= 3, "stud")
    h["studFee"] = -1 if num(a, "fee", -1) < 0 else min(5000, num(a, "fee"))
    return {"studFee": h["studFee"]}


def breeding_pair(p, a):
    mare = own_horse(p, a, "mare")
    need(mare["sex"] == 0, "mare")
    s = HORSES.get(num(a, "stallion"))
    ok = s is not None and s["sex"] == 1 and age(s) >= 3 and (
        s["owner"] == p["id"] or (s["studFee"] >= 0 and frozenset((p["id"], s["owner"])) in FRIENDS))
    need(ok, "stallion")
    return mare, s


@route("/odds")
def r_odds(p, a):
    mare, s = breeding_pair(p, a)
    return {"odds": odds(mare, s)}


@route("/breed")
def r_breed(p, a):
    mare, s = breeding_pair(p, a)
    need(age(mare) >= 3, "adult")
    need(mare["preg"] is None, "preg")
    need(now() >= mare["rest_until"] and now() >= s["rest_until"], "rest")
    need(not busy(mare), "busy")
    fee = 0 if s["owner"] == p["id"] else s["studFee"]
    need(p["coins"] >= fee, "coins")
    if fee:
        p["coins"] -= fee
        PLAYERS[s["owner"]]["coins"] += fee
        note(s["owner"], "%s hat %s gedeckt. +%d Hufeisen Decktaxe." % (s["name"], mare["name"], fee),
             "%s covered %s. +%d horseshoes stud fee." % (s["name"], mare["name"], fee))
    mare["preg"] = {"sire": s["id"], "until": now() + PREGNANCY}
    s["rest_until"] = now() + 6 * 3600
    return {"pregLeft": PREGNANCY, "fee": fee}


@route("/equip")
def r_equip(p, a):
    h, item = own_horse(p, a), str(a.get("item") or "")
    if not item:
        slot = a.get("slot")
        need(slot in SLOTS, "slot")
        if slot in h["deco"]:
            give(p, h["deco"].pop(slot))
        return {"deco": h["deco"]}
    need(item in TACK, "item")
    need(p["stock"].get(item, 0) > 0, "stock")
    slot = TACK[item][2]
    if slot in h["deco"]:
        give(p, h["deco"][slot])
    p["stock"][item] -= 1
    h["deco"][slot] = item
    return {"deco": h["deco"]}


@route("/undress")
def r_undress(p, a):
    h = own_horse(p, a)
    for item in h["deco"].values():
        give(p, item)
    h["deco"] = {}
    return {"deco": {}}


@route("/rename")
def r_rename(p, a):
    h, name = own_horse(p, a), str(a.get("name") or "").strip()
    need(1 <= len(name) <= 20, "rename")
    h["name"] = name
    return {"name": name}


def sellable(h):
    need(not h["deco"], "tack")
    need(not busy(h), "busy")


@route("/dealer")
def r_dealer(p, a):
    h = own_horse(p, a)
    sellable(h)
    pay = value(h) * 4 // 10
    p["coins"] += pay
    transfer(h, None)
    mid = nid("market")
    MARKET[mid] = {"mid": mid, "horse": h["id"], "price": value(h), "seller": None}
    return {"coins": pay}


@route("/buy")
def r_buy(p, a):
    item, n = str(a.get("item") or ""), clamp(num(a, "n", 1), 1, 100)
    if item == "slots":
        need(p["coins"] >= p["slotPrice"], "coins")
        p["coins"] -= p["slotPrice"]
        p["slots"], p["slotPrice"] = p["slots"] + 2, p["slotPrice"] + 200
        return {"item": item, "slots": p["slots"]}
    if item in UPGRADES:
        need(not p["stock"].get(item), "owned")
        n, price = 1, UPGRADES[item]
    elif item in PRICES:
        price = PRICES[item]
    else:
        need(item in TACK and TACK[item][6] > 0, "item")
        price = TACK[item][6]
    need(p["coins"] >= price * n, "coins")
    p["coins"] -= price * n
    give(p, item, n)
    if item == "autowater":
        p["trough"] = 100
    return {"item": item, "n": n, "cost": price * n}


def market_view(m, p):
    h = HORSES[m["horse"]]
    return dict(horse_view(h), mid=m["mid"], price=m["price"], seller=pname(m["seller"]), mine=m["seller"] == p["id"])


@route("/market")
def r_market(p, a):
    return {"items": [market_view(m, p) for m in sorted(MARKET.values(), key=lambda m: -m["mid"])]}


@route("/market/sell")
def r_market_sell(p, a):
    h, price = own_horse(p, a), num(a, "price")
    need(0 < price <= 1000000, "price")
    sellable(h)
    mid = nid("market")
    MARKET[mid] = {"mid": mid, "horse": h["id"], "price": price, "seller": p["id"]}
    return {"mid": mid}


@route("/market/cancel")
def r_market_cancel(p, a):
    m = listing_of(num(a, "horse"))
    need(m is not None and m["seller"] == p["id"], "listing", 404)
    del MARKET[m["mid"]]
    return {}


@route("/market/buy")
def r_market_buy(p, a):
    m = MARKET.get(num(a, "id"))
    need(m is not None, "listing", 404)
    need(m["seller"] != p["id"], "own")
    need(p["coins"] >= m["price"], "coins")
    free_slot(p)
    h = HORSES[m["horse"]]
    del MARKET[m["mid"]]
    p["coins"] -= m["price"]
    if m["seller"] in PLAYERS:
        PLAYERS[m["seller"]]["coins"] += m["price"]
        note(m["seller"], "%s hat %s für %d Hufeisen gekauft." % (p["name"], h["name"], m["price"]),
             "%s bought %s for %d horseshoes." % (p["name"], h["name"], m["price"]))
    transfer(h, p["id"])
    return {"horse": h["id"], "name": h["name"]}


def auction_view(lot, p):
    v = {"id": lot["id"], "item": lot.get("item") or "", "n": lot["n"], "start": lot["start"], "bid": lot["bid"],
         "bidder": pname(lot["bidder"]), "bids": lot["bids"], "left": max(0, int(lot["end"] - now())),
         "seller": pname(lot["seller"]), "buyout": lot["buyout"], "mine": lot["seller"] == p["id"],
         "leading": lot["bidder"] == p["id"], "min": lot_min(lot)}
    if lot.get("horse"):
        v["horse"] = horse_view(HORSES[lot["horse"]])
    return v


@route("/auction")
def r_auction(p, a):
    return {"items": [auction_view(l, p) for l in sorted(AUCTIONS.values(), key=lambda l: l["end"])]}


@route("/auction/create")
def r_auction_create(p, a):
    start, buyout, hours = num(a, "start"), max(0, num(a, "buyout")), clamp(num(a, "hours", 24), 1, 72)
    need(start > 0 and (buyout == 0 or buyout >= start), "price")
    lot = {"id": nid("auction"), "seller": p["id"], "start": start, "buyout": buyout, "end": now() + hours * 3600,
           "bid": 0, "bidder": None, "bids": 0, "n": 1}
    if a.get("horse") not in (None, "", 0):
        h = own_horse(p, a)
        sellable(h)
        lot["horse"] = h["id"]
    else:
        item, n = str(a.get("item") or ""), clamp(num(a, "n", 1), 1, 999)
        need(item in TACK, "item")
        need(p["stock"].get(item, 0) >= n, "stock")
        p["stock"][item] -= n
        lot.update(item=item, n=n)
    AUCTIONS[lot["id"]] = lot
    return {"id": lot["id"]}


@route("/auction/bid")
def r_auction_bid(p, a):
    lot = AUCTIONS.get(num(a, "id"))
    need(lot is not None, "auction", 404)
    need(lot["seller"] != p["id"], "own")
    need(lot["bidder"] != p["id"], "lead")
    buyout = a.get("buyout") in (True, "true", 1, "1")
    if buyout:
        need(lot["buyout"] > 0, "nobuyout")
        amount = lot["buyout"]
    else:
        amount = num(a, "amount")
        need(amount >= lot_min(lot), "bid")
    need(p["coins"] >= amount, "coins")
    if lot.get("horse"):
        free_slot(p)
    if lot["bidder"] in PLAYERS:
        PLAYERS[lot["bidder"]]["coins"] += lot["bid"]
        de, en = lot_title(lot)
        note(lot["bidder"], "Du wurdest bei %s überboten." % de, "You were outbid on %s." % en)
    p["coins"] -= amount
    lot.update(bid=amount, bidder=p["id"], bids=lot["bids"] + 1)
    if lot["buyout"] and amount >= lot["buyout"]:
        finish_lot(lot, by_buyout=True)
        return {"won": True, "bid": amount}
    return {"bid": amount, "min": lot_min(lot)}


@route("/auction/cancel")
def r_auction_cancel(p, a):
    lot = AUCTIONS.get(num(a, "id"))
    need(lot is not None and lot["seller"] == p["id"], "auction", 404)
    need(lot["bids"] == 0, "hasbids")
    del AUCTIONS[lot["id"]]
    if lot.get("item"):
        give(p, lot["item"], lot["n"])
    return {}


@route("/show")
def r_show(p, a):
    return {"week": SHOW["week"], "count": len(SHOW["entries"]), "endsIn": week_ends_in(),
            "entered": SHOW["entries"].get(p["id"], 0), "last": SHOW["last"]}


@route("/show/enter")
def r_show_enter(p, a):
    h = own_horse(p, a)
    need(age(h) >= 3, "adult")
    need(not busy(h), "busy")
    SHOW["entries"][p["id"]] = h["id"]
    return {"entered": h["id"], "count": len(SHOW["entries"])}


def friend_ids(pid):
    return sorted(next(iter(f - {pid})) for f in FRIENDS if pid in f)


def need_friend(p, fid):
    need(frozenset((p["id"], fid)) in FRIENDS, "friend", 404)
    return PLAYERS[fid]


@route("/friends")
def r_friends(p, a):
    lst = []
    for fid in friend_ids(p["id"]):
        q, hs = PLAYERS[fid], herd(fid)
        star = max(hs, key=value, default=None)
        lst.append({"id": fid, "name": q["name"], "code": q["code"], "herd": len(hs),
                    "studs": sum(1 for h in hs if h["sex"] == 1 and h["studFee"] >= 0 and age(h) >= 3),
                    "online": now() - q["seen_at"] < 300, "star": horse_view(star) if star else None})
    pending = [{"id": f, "name": pname(f)} for f, t in sorted(REQUESTS) if t == p["id"]]
    return {"code": p["code"], "list": lst, "pending": pending, "giftsLeft": p["giftsLeft"],
            "sent": [{"id": t, "name": pname(t)} for f, t in sorted(REQUESTS) if f == p["id"]]}


@route("/friend/add")
def r_friend_add(p, a):
    code = str(a.get("code") or "").strip().upper()
    q = next((q for q in PLAYERS.values() if q["code"] == code), None)
    need(q is not None, "code", 404)
    need(q["id"] != p["id"], "self")
    need(frozenset((p["id"], q["id"])) not in FRIENDS, "already")
    if (q["id"], p["id"]) in REQUESTS:
        REQUESTS.discard((q["id"], p["id"]))
        FRIENDS.add(frozenset((p["id"], q["id"])))
        note(q["id"], "%s und du seid jetzt Freunde." % p["name"], "You and %s are friends now." % p["name"])
        return {"friends": True, "id": q["id"], "name": q["name"]}
    if (p["id"], q["id"]) not in REQUESTS:
        REQUESTS.add((p["id"], q["id"]))
        note(q["id"], "%s möchte dein Freund sein." % p["name"], "%s wants to be your friend." % p["name"])
    return {"sent": True, "id": q["id"], "name": q["name"]}


@route("/friend/accept")
def r_friend_accept(p, a):
    fid = num(a, "id")
    need((fid, p["id"]) in REQUESTS, "request", 404)
    REQUESTS.discard((fid, p["id"]))
    FRIENDS.add(frozenset((p["id"], fid)))
    note(fid, "%s hat deine Anfrage angenommen." % p["name"], "%s accepted your request." % p["name"])
    return {"id": fid, "name": pname(fid)}


@route("/friend/remove")
def r_friend_remove(p, a):
    fid = num(a, "id")
    pair = frozenset((p["id"], fid))
    need(pair in FRIENDS or (fid, p["id"]) in REQUESTS or (p["id"], fid) in REQUESTS, "friend", 404)
    FRIENDS.discard(pair)
    REQUESTS.discard((fid, p["id"]))
    REQUESTS.discard((p["id"], fid))
    return {}


@route("/friend/herd")
def r_friend_herd(p, a):
    q = need_friend(p, num(a, "id"))
    return {"id": q["id"], "name": q["name"], "horses": [horse_view(h) for h in herd(q["id"])]}


@route("/gift")
def r_gift(p, a):
    q, item = need_friend(p, num(a, "friend")), a.get("item")
    need(item in ("hay", "oats", "carrot"), "item")
    need(p["giftsLeft"] > 0, "gifts")
    p["giftsLeft"] -= 1
    give(q, item, 3)
    de, en = {"hay": ("Heu", "hay"), "oats": ("Hafer", "oats"), "carrot": ("Karotten", "carrots")}[item]
    note(q["id"], "%s hat dir 3× %s geschenkt." % (p["name"], de), "%s gave you 3× %s." % (p["name"], en))
    return {"giftsLeft": p["giftsLeft"]}


@route("/visit")
def r_visit(p, a):
    h, q = own_horse(p, a), need_friend(p, num(a, "friend"))
    need(not busy(h), "busy")
    h["visit"] = {"to": q["id"], "until": now() + VISIT}
    SHOW["entries"] = {k: v for k, v in SHOW["entries"].items() if v != h["id"]}
    note(q["id"], "%s von %s ist bei dir zu Besuch." % (h["name"], p["name"]),
         "%s from %s is visiting you." % (h["name"], p["name"]))
    return {"left": VISIT}


@route("/wild")
def r_wild(p, a):
    t, w = now(), p["wild"]
    if w and t > w["until"]:
        p["wild"], p["wild_next"], w = None, t + RND.randint(300, 900), None
    if w is None and t >= p["wild_next"]:
        h = {"id": 0, "genes": random_genes(), "type": RND.choice(("warmblood", "pony", "pony", "draft")),
             "traits": {k: RND.randint(30, 90) for k in ("speed", "stamina", "size", "build", "mane")},
             "born": t - RND.uniform(3, 9) * YEAR, "face": RND.choice((0, 0, 1, 2)),
             "legs": [RND.choice((0, 0, 0, 1, 2)) for _ in range(4)], "seed": RND.randint(1, 99999)}
        w = p["wild"] = dict(h, wid="w%d" % nid("wild"), until=t + 120)
    if w is None:
        return {"wild": None}
    return {"wild": {"id": w["wid"], "look": look(w), "age": round(age(w), 3), "left": int(w["until"] - t),
                     "color": color_name(w["genes"])}}


@route("/wild/tame")
def r_wild_tame(p, a):
    w = p["wild"]
    need(w is not None and str(a.get("id")) == w["wid"] and now() < w["until"] + 600, "wild", 404)
    need(p["stock"].get("lasso", 0) > 0, "lasso")
    need(p["stock"].get("sugar", 0) >= 3, "sugar")
    free_slot(p)
    p["stock"]["sugar"] -= 3
    h = new_horse(p["id"], RND.randint(0, 1), age(w), genes=w["genes"], traits=w["traits"], htype=w["type"],
                  breeder="Wildpferd / wild horse")
    h.update(face=w["face"], legs=w["legs"], seed=w["seed"], born=w["born"])
    h["needs"].update(bond=20, mood=50, clean=40)
    p["wild"], p["wild_next"] = None, now() + RND.randint(600, 1800)
    return {"id": h["id"], "name": h["name"]}


@route("/wild/flee")
def r_wild_flee(p, a):
    if p["wild"]:
        p["wild"], p["wild_next"] = None, now() + RND.randint(300, 900)
    return {}


# ------------------------------------------------------------------ HTTP
class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"   # answers "Expect: 100-continue", which .NET sends with POST bodies

    def log_message(self, *args):
        pass

    def send(self, status, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.handle_call()

    def do_POST(self):
        self.handle_call()

    def handle_call(self):
        url = urlparse(self.path)
        a = dict(parse_qsl(url.query))
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            body = json.loads(raw.decode("utf-8")) if raw.strip() else {}
        except ValueError:
            body = {}
        if isinstance(body, dict):
            a.update(body)
        auth = self.headers.get("Authorization", "")
        token = auth[7:].strip() if auth.startswith("Bearer ") else None
        path = url.path.rstrip("/") or "/"
        lang = a.get("lang") if a.get("lang") in ("de", "en") else "en"
        with LOCK:
            try:
                if path not in ROUTES:
                    raise Fail("path", 404)
                fn, needs_auth = ROUTES[path]
                p = PLAYERS.get(TOKENS.get(token)) if token else None
                if needs_auth and p is None:
                    return self.send(401, {"error": "not logged in"})
                settle()
                if p:
                    p["seen_at"], lang = now(), p["lang"]
                res = fn(p, a, token=token) if fn is r_logout else fn(p, a)
                self.send(200, res)
            except Fail as f:
                de, en = MSG.get(f.key, (f.key, f.key))
                self.send(f.status, {"error": de if lang == "de" else en})
            except Exception:
                traceback.print_exc()
                self.send(500, {"error": "server error"})


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
    with LOCK:
        seed_world()
    srv = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    srv.daemon_threads = True
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
