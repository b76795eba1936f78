#!/usr/bin/env python3
"""Stand-in for the holiday web API that
WorkFreeDaysHttpClient calls; the server finds it through the setting "workFreeDays.apiUrl".

    python3 stubs/holidays/holidays.py [--port 18190]

GET /api/v3/AvailableCountries             -> [{"countryCode": "AT", "name": "Austria"}, ...]
GET /api/v3/PublicHolidays/{year}/{code}   -> [{"date": "yyyy-MM-dd", "localName": ..., "name": ..., "countryCode": ...}, ...]
                                              (404 for a country it does not know)

Holidays are computed for the year asked for from each country's rules: fixed dates, days counted from
Easter Sunday (Gregorian computus) and the n-th (or last) weekday of a month.
"""
import argparse
import datetime
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

# (rule, local name, English name); rule: ("fixed", month, day) | ("easter", days after Easter Sunday)
# | ("weekday", month, weekday 0=Monday, n; n = -1 for the last one)
COUNTRIES = {
    "AT": ("Austria", [
        (("fixed", 1, 1), "Neujahr", "New Year's Day"),
        (("fixed", 1, 6), "Heilige Drei Könige", "Epiphany"),
        (("easter", 1), "Ostermontag", "Easter Monday"),
        (("fixed", 5, 1), "Staatsfeiertag", "National Holiday"),
        (("easter", 39), "Christi Himmelfahrt", "Ascension Day"),
        (("easter", 50), "Pfingstmontag", "Whit Monday"),
        (("easter", 60), "Fronleichnam", "Corpus Christi"),
        (("fixed", 8, 15), "Mariä Himmelfahrt", "Assumption Day"),
        (("fixed", 10, 26), "Nationalfeiertag", "National Holiday"),
        (("fixed", 11, 1), "Allerheiligen", "All Saints' Day"),
        (("fixed", 12, 8), "Mariä Empfängnis", "Immaculate Conception"),
        (("fixed", 12, 25), "Christtag", "Christmas Day"),
        (("fixed", 12, 26), "Stefanitag", "St. Stephen's Day"),
    ]),
    "DE": ("Germany", [
        (("fixed", 1, 1), "Neujahr", "New Year's Day"),
        (("easter", -2), "Karfreitag", "Good Friday"),
        (("easter", 1), "Ostermontag", "Easter Monday"),
        (("fixed", 5, 1), "Tag der Arbeit", "Labour Day"),
        (("easter", 39), "Christi Himmelfahrt", "Ascension Day"),
        (("easter", 50), "Pfingstmontag", "Whit Monday"),
        (("fixed", 10, 3), "Tag der Deutschen Einheit", "German Unity Day"),
        (("fixed", 12, 25), "Erster Weihnachtstag", "Christmas Day"),
        (("fixed", 12, 26), "Zweiter Weihnachtstag", "St. Stephen's Day"),
    ]),
    "SI": ("Slovenia", [
        (("fixed", 1, 1), "novo leto", "New Year's Day"),
        (("fixed", 1, 2), "novo leto", "New Year's Day"),
        (("fixed", 2, 8), "Prešernov dan", "Prešeren Day"),
        (("easter", 1), "velikonočni ponedeljek", "Easter Monday"),
        (("fixed", 4, 27), "dan upora proti okupatorju", "Day of Uprising Against Occupation"),
        (("fixed", 5, 1), "praznik dela", "May Day"),
        (("fixed", 5, 2), "praznik dela", "May Day"),
        (("fixed", 6, 25), "dan državnosti", "Statehood Day"),
        (("fixed", 8, 15), "Marijino vnebovzetje", "Assumption Day"),
        (("fixed", 10, 31), "dan reformacije", "Reformation Day"),
        (("fixed", 11, 1), "dan spomina na mrtve", "All Saints' Day"),
        (("fixed", 12, 25), "božič", "Christmas Day"),
        (("fixed", 12, 26), "dan samostojnosti in enotnosti", "Independence and Unity Day"),
    ]),
    "GB": ("United Kingdom", [
        (("fixed", 1, 1), "New Year's Day", "New Year's Day"),
        (("easter", -2), "Good Friday", "Good Friday"),
        (("easter", 1), "Easter Monday", "Easter Monday"),
        (("weekday", 5, 0, 1), "Early May Bank Holiday", "Early May Bank Holiday"),
        (("weekday", 5, 0, -1), "Spring Bank Holiday", "Spring Bank Holiday"),
        (("weekday", 8, 0, -1), "Summer Bank Holiday", "Summer Bank Holiday"),
        (("fixed", 12, 25), "Christmas Day", "Christmas Day"),
        (("fixed", 12, 26), "Boxing Day", "St. Stephen's Day"),
    ]),
    "US": ("United States", [
        (("fixed", 1, 1), "New Year's Day", "New Year's Day"),
        (("weekday", 1, 0, 3), "Martin Luther King, Jr. Day", "Martin Luther King, Jr. Day"),
        (("weekday", 2, 0, 3), "Presidents Day", "Washington's Birthday"),
        (("weekday", 5, 0, -1), "Memorial Day", "Memorial Day"),
        (("fixed", 6, 19), "Juneteenth National Independence Day", "Juneteenth National Independence Day"),
        (("fixed", 7, 4), "Independence Day", "Independence Day"),
        (("weekday", 9, 0, 1), "Labor Day", "Labour Day"),
        (("weekday", 10, 0, 2), "Columbus Day", "Columbus Day"),
        (("fixed", 11, 11), "Veterans Day", "Veterans Day"),
        (("weekday", 11, 3, 4), "Thanksgiving Day", "Thanksgiving Day"),
        (("fixed", 12, 25), "Christmas Day", "Christmas Day"),
    ]),
}


def easter_sunday(year):
    """Gregorian Easter Sunday (anonymous Gregorian algorithm)."""
    a = year % 19
    b, c = divmod(year, 100)
    d, e = divmod(b, 4)
    f = (b + 8) // 25
    g = (b - f + 1) // 3
    h = (19 * a + b - d - g + 15) % 30
    i, k = divmod(c, 4)
    l = (32 + 2 * e + 2 * i - h - k) % 7
    m = (a + 11 * h + 22 * l) // 451
    month, day = divmod(h + l - 7 * m + 114, 31)
    return datetime.date(year, month, day + 1)


def nth_weekday(year, month, weekday, n):
    if n > 0:
        first = datetime.date(year, month, 1)
        return first + datetime.timedelta(days=(weekday - first.weekday()) % 7 + 7 * (n - 1))
    last = (datetime.date(year + (month == 12), month % 12 + 1, 1) - datetime.timedelta(days=1))
    return last - datetime.timedelta(days=(last.weekday() - weekday) % 7)


def holiday_date(rule, year):
    if rule[0] == "fixed":
        return datetime.date(year, rule[1], rule[2])
    if rule[0] == "easter":
        return easter_sunday(year) + datetime.timedelta(days=rule[1])
    return nth_weekday(year, rule[1], rule[2], rule[3])


def public_holidays(year, code):
    _, rules = COUNTRIES[code]
    days = [(holiday_date(rule, year), local, name) for rule, local, name in rules]
    return [{"date": d.isoformat(), "localName": local, "name": name, "countryCode": code}
            for d, local, name in sorted(days)]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = self.path.split("?")[0].strip("/").split("/")
        if parts == ["api", "v3", "AvailableCountries"]:
            return self.reply(200, [{"countryCode": c, "name": n} for c, (n, _) in sorted(COUNTRIES.items())])
        if len(parts) == 5 and parts[:3] == ["api", "v3", "PublicHolidays"] and parts[3].isdigit():
            code = parts[4].upper()
            if code in COUNTRIES and 1583 <= int(parts[3]) <= 9999:
                return self.reply(200, public_holidays(int(parts[3]), code))
        self.reply(404, {"title": "Not Found"})

    def reply(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=18190)
    parser.add_argument("--host", default="127.0.0.1")
    args = parser.parse_args()
    ThreadingHTTPServer((args.host, args.port), Handler).serve_forever()
