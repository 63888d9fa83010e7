#!/usr/bin/env python3
# Stands in for the GOLD Parser Builder (GOLDBuild.exe, Windows-only freeware, not available here):
# compiles a GOLD grammar source (.grm) into a Compiled Grammar Table in the CGT v1 format
# ("GOLD Parser Tables/v1.0") that GoldParser.Grammar (Dralenex.System/src/GoldParser) reads.
#
#   python3 stubs/GoldBuilder/goldbuild.py in.grm out.cgt
#
# Supported .grm syntax: "Parameter" = value; {Set} = set expression ({Name}, [chars], {&hex .. &hex},
# {#dec}, + and -); Terminal = regular expression ('text', bare text, sets, ( | ) * + ?);
# Comment Start / Comment End / Comment Line; <Rule> ::= symbols | ... ; ! and !* *! comments.
# Character sets and terminals become the tokenizer's DFA (subset construction; literal terminals
# win over other terminals accepted in the same state; both letter cases are baked into the sets when
# "Case Sensitive" is False). Productions become LALR(1) states (computed with Debian's python3-ply);
# the rule S' ::= <Start> EOF is implicit and appears as the Accept action on EOF. Any LALR conflict
# or lexical conflict is an error (exit status 1).
import bisect
import re
import struct
import sys

try:
	from ply import yacc
except ImportError:
	sys.path.append('/usr/lib/python3/dist-packages')
	from ply import yacc


class BuildError(Exception):
	pass


MAX_CHAR = 0xFFFF

# ------------------------------------------------------------------ character sets (sorted, merged ranges)

def cs_norm(ranges):
	out = []
	for lo, hi in sorted(r for r in ranges if r[0] <= r[1]):
		if out and lo <= out[-1][1] + 1:
			if hi > out[-1][1]:
				out[-1] = (out[-1][0], hi)
		else:
			out.append((lo, hi))
	return out


def cs_chars(text):
	return cs_norm((ord(c), ord(c)) for c in text)


def cs_union(a, b):
	return cs_norm(a + b)


def cs_diff(a, b):
	out = []
	for lo, hi in a:
		for blo, bhi in b:
			if bhi < lo or blo > hi:
				continue
			if blo > lo:
				out.append((lo, blo - 1))
			lo = bhi + 1
			if lo > hi:
				break
		if lo <= hi:
			out.append((lo, hi))
	return cs_norm(out)


def cs_contains(cs, c):
	i = bisect.bisect_right(cs, (c, MAX_CHAR + 1)) - 1
	return i >= 0 and cs[i][0] <= c <= cs[i][1]


_CASE_MAP = None


def cs_case_closed(cs):
	"""Adds the other letter case of every member."""
	global _CASE_MAP
	if _CASE_MAP is None:
		_CASE_MAP = []
		for c in range(1, MAX_CHAR + 1):
			if 0xD800 <= c <= 0xDFFF:
				continue
			ch = chr(c)
			for v in (ch.upper(), ch.lower()):
				if len(v) == 1 and v != ch and ord(v) <= MAX_CHAR:
					_CASE_MAP.append((c, ord(v)))
	extra = [(v, v) for c, v in _CASE_MAP if cs_contains(cs, c)]
	return cs_norm(cs + extra) if extra else cs


def _r(*pairs):
	return cs_norm(pairs)


PREDEFINED = {
	'ht': _r((9, 9)), 'lf': _r((10, 10)), 'vt': _r((11, 11)), 'ff': _r((12, 12)), 'cr': _r((13, 13)),
	'space': _r((32, 32)), 'nbsp': _r((0xA0, 0xA0)), 'ls': _r((0x2028, 0x2028)), 'ps': _r((0x2029, 0x2029)),
	'euro sign': _r((0x20AC, 0x20AC)),
	'digit': _r((48, 57)),
	'letter': _r((65, 90), (97, 122)),
	'alphanumeric': _r((48, 57), (65, 90), (97, 122)),
	'printable': _r((32, 126), (0xA0, 0xA0)),
	'letter extended': _r((0xC0, 0xD6), (0xD8, 0xF6), (0xF8, 0xFF)),
	'printable extended': _r((0xA1, 0xFF)),
	'whitespace': _r((9, 13), (32, 32), (0xA0, 0xA0)),
	'all valid': _r((1, 0xD7FF), (0xE000, 0xFFFD)),
	'all latin': _r((65, 90), (97, 122), (0xC0, 0xD6), (0xD8, 0xF6), (0xF8, 0x24F)),
	'ansi printable': _r((32, 126), (0xA0, 0xFF)),
}

# ------------------------------------------------------------------ reading the .grm source

def strip_comments(text):
	"""Removes !* ... *! blocks and ! line comments (outside quotes, brackets and braces)."""
	out = []
	i, n = 0, len(text)
	quote = None
	while i < n:
		c = text[i]
		if quote:
			out.append(c)
			if c == quote or (c == '\n'):
				quote = None
			i += 1
			continue
		if c == '!' and text.startswith('!*', i):
			end = text.find('*!', i + 2)
			if end < 0:
				raise BuildError('unterminated !* comment')
			out.append('\n' * text.count('\n', i, end))
			i = end + 2
			continue
		if c == '!':
			while i < n and text[i] != '\n':
				i += 1
			continue
		if c in '\'"':
			quote = c
		elif c == '[':
			quote = ']'
		elif c == '{':
			quote = '}'
		elif c == '<':
			# a nonterminal name; a lone '<' (e.g. in a set literal) is handled by the quote modes
			m = re.match(r'<[^<>\n]*>', text[i:])
			if m:
				out.append(m.group(0))
				i += len(m.group(0))
				continue
		out.append(c)
		i += 1
	return ''.join(out)


def statements(text):
	"""Splits the source into statements; a line starting with | (or + / - in a set
	definition) continues the previous statement."""
	result = []
	for line in strip_comments(text).split('\n'):
		s = line.strip()
		if not s:
			continue
		if result and (s[0] == '|' or (s[0] in '+-' and result[-1].startswith('{'))):
			result[-1] += ' ' + s
		elif result and s[0] not in '"{<' and '=' not in s.replace('::=', '') and result[-1].startswith('<'):
			result[-1] += ' ' + s
		else:
			result.append(s)
	return result


TOKEN_RE = re.compile(r'''
	(?P<ws>\s+)
	| (?P<set>\{[^}]*\})
	| (?P<setlit>\[(?:'[^']*'|[^\]'])*\])
	| (?P<lit>'[^']*')
	| (?P<nt><[^<>]+>)
	| (?P<id>[A-Za-z0-9_](?:[A-Za-z0-9_.]|-(?=[A-Za-z0-9_]))*)
	| (?P<op>::=|[=|()*+?-])
''', re.X)


def tokenize(text):
	tokens = []
	pos = 0
	while pos < len(text):
		m = TOKEN_RE.match(text, pos)
		if not m:
			raise BuildError('cannot read %r' % text[pos:pos + 30])
		pos = m.end()
		kind = m.lastgroup
		value = m.group(kind)
		if kind == 'ws':
			continue
		if kind == 'set':
			value = value[1:-1].strip()
		elif kind == 'setlit':
			value = unquote_set_literal(value[1:-1])
		elif kind == 'lit':
			value = value[1:-1] if len(value) > 2 else "'"    # '' is one apostrophe, so '''' is two
		elif kind == 'nt':
			value = value[1:-1].strip()
		tokens.append((kind, value))
	return tokens


def unquote_set_literal(body):
	"""[abc]: 'quoted text' is literal, '' is a single quote."""
	out = []
	i = 0
	while i < len(body):
		if body[i] == "'":
			if i + 1 < len(body) and body[i + 1] == "'":
				out.append("'")
				i += 2
				continue
			end = body.find("'", i + 1)
			if end < 0:
				raise BuildError('unterminated quote in set [%s]' % body)
			out.append(body[i + 1:end])
			i = end + 1
		else:
			out.append(body[i])
			i += 1
	return ''.join(out)


RANGE_RE = re.compile(r'^([&#])([0-9A-Fa-f]+)(?:\s*\.\.\s*([&#])([0-9A-Fa-f]+))?$')


class GrmSource:
	def __init__(self, text):
		self.params = {}
		self.set_defs = {}          # lower-case name -> token list
		self.set_cache = {}
		self.terminal_defs = []     # (name, token list), in order
		self.rules = []             # (head, [ (kind, name) ])
		self.case_sensitive = False
		for st in statements(text):
			self.statement(st)
		self.case_sensitive = self.params.get('case sensitive', 'false').lower() == 'true'

	def statement(self, st):
		if st.startswith('"'):
			m = re.match(r'"([^"]*)"\s*=\s*(.*)$', st, re.S)
			if not m:
				raise BuildError('bad parameter: %s' % st)
			value = m.group(2).strip()
			if value.startswith("'") and value.endswith("'") and len(value) >= 2:
				value = value[1:-1].replace("''", "'")
			elif value.startswith('<') and value.endswith('>'):
				value = value[1:-1].strip()
			self.params[m.group(1).strip().lower()] = value
		elif st.startswith('<'):
			m = re.match(r'<([^<>]+)>\s*::=(.*)$', st, re.S)
			if not m:
				raise BuildError('bad production: %s' % st)
			head = m.group(1).strip()
			alt = []
			for kind, value in tokenize(m.group(2)) + [('op', '|')]:
				if kind == 'op' and value == '|':
					self.rules.append((head, alt))
					alt = []
				elif kind == 'nt':
					alt.append(('nt', value))
				elif kind in ('lit', 'id'):
					alt.append(('t', value))
				else:
					raise BuildError('unexpected %r in production <%s>' % (value, head))
		elif st.startswith('{'):
			m = re.match(r'\{([^}]*)\}\s*=(.*)$', st, re.S)
			if not m:
				raise BuildError('bad set definition: %s' % st)
			self.set_defs[m.group(1).strip().lower()] = tokenize(m.group(2))
		else:
			m = re.match(r'([A-Za-z0-9_][A-Za-z0-9_. -]*?)\s*=(.*)$', st, re.S)
			if not m:
				raise BuildError('cannot read: %s' % st)
			self.terminal_defs.append((m.group(1).strip(), tokenize(m.group(2))))

	def closed(self, cs):
		return cs if self.case_sensitive else cs_case_closed(cs)

	def named_set(self, name, busy=()):
		m = RANGE_RE.match(name)
		if m:
			lo = int(m.group(2), 16 if m.group(1) == '&' else 10)
			hi = lo if m.group(3) is None else int(m.group(4), 16 if m.group(3) == '&' else 10)
			return self.closed(cs_norm([(max(lo, 1), min(hi, MAX_CHAR))]))
		key = name.lower()
		if key in self.set_cache:
			return self.set_cache[key]
		if key in self.set_defs:
			if key in busy:
				raise BuildError('set {%s} refers to itself' % name)
			tokens = self.set_defs[key]
			result = self.set_term(tokens[0], busy + (key,)) if tokens else []
			i = 1
			while i < len(tokens):
				op = tokens[i]
				if op not in (('op', '+'), ('op', '-')) or i + 1 >= len(tokens):
					raise BuildError('bad set expression for {%s}' % name)
				term = self.set_term(tokens[i + 1], busy + (key,))
				result = cs_union(result, term) if op[1] == '+' else cs_diff(result, term)
				i += 2
		elif key in PREDEFINED:
			result = self.closed(PREDEFINED[key])
		else:
			raise BuildError('undefined set {%s}' % name)
		self.set_cache[key] = result
		return result

	def set_term(self, token, busy=()):
		kind, value = token
		if kind == 'set':
			return self.named_set(value, busy)
		if kind == 'setlit':
			return self.closed(cs_chars(value))
		raise BuildError('unexpected %r in a set expression' % (value,))


# ------------------------------------------------------------------ regular expressions -> NFA -> DFA

class Nfa:
	def __init__(self):
		self.edges = []    # per state: list of (charset or None for epsilon, target)
		self.accept = {}   # state -> terminal index

	def state(self):
		self.edges.append([])
		return len(self.edges) - 1

	def edge(self, a, b, cs=None):
		self.edges[a].append((cs, b))


def regex_to_nfa(nfa, tokens, src, name):
	"""Adds the regular expression to the NFA; returns (start, end)."""
	pos = [0]

	def peek():
		return tokens[pos[0]] if pos[0] < len(tokens) else None

	def alt():
		parts = [seq()]
		while peek() == ('op', '|'):
			pos[0] += 1
			parts.append(seq())
		if len(parts) == 1:
			return parts[0]
		s, e = nfa.state(), nfa.state()
		for a, b in parts:
			nfa.edge(s, a)
			nfa.edge(b, e)
		return s, e

	def seq():
		s = e = nfa.state()
		while peek() is not None and peek() not in (('op', '|'), ('op', ')')):
			a, b = item()
			nfa.edge(e, a)
			e = b
		return s, e

	def item():
		a, b = atom()
		while peek() in (('op', '*'), ('op', '+'), ('op', '?')):
			op = tokens[pos[0]][1]
			pos[0] += 1
			s, e = nfa.state(), nfa.state()
			nfa.edge(s, a)
			nfa.edge(b, e)
			if op in '*?':
				nfa.edge(s, e)
			if op in '*+':
				nfa.edge(b, a)
			a, b = s, e
		return a, b

	def atom():
		tok = peek()
		if tok is None:
			raise BuildError('terminal %s: unexpected end of expression' % name)
		pos[0] += 1
		kind, value = tok
		if tok == ('op', '('):
			r = alt()
			if peek() != ('op', ')'):
				raise BuildError('terminal %s: missing )' % name)
			pos[0] += 1
			return r
		if kind in ('set', 'setlit'):
			s, e = nfa.state(), nfa.state()
			nfa.edge(s, e, src.set_term(tok))
			return s, e
		if kind in ('lit', 'id'):
			return literal(value)
		raise BuildError('terminal %s: unexpected %r' % (name, value))

	def literal(text):
		s = e = nfa.state()
		for ch in text:
			n = nfa.state()
			nfa.edge(e, n, src.closed(cs_chars(ch)))
			e = n
		return s, e

	r = alt()
	if pos[0] != len(tokens):
		raise BuildError('terminal %s: unexpected %r' % (name, tokens[pos[0]][1]))
	return r


def build_dfa(nfa, start, priority, names):
	"""Subset construction over the elementary character intervals. Returns a list of
	(accept terminal or None, [(charset ranges, target)])."""
	points = set()
	for edges in nfa.edges:
		for cs, _ in edges:
			if cs:
				for lo, hi in cs:
					points.add(lo)
					points.add(hi + 1)
	points = sorted(points)
	edge_atoms = {}
	for state, edges in enumerate(nfa.edges):
		for k, (cs, _) in enumerate(edges):
			if cs:
				atoms = []
				for lo, hi in cs:
					atoms.extend(range(bisect.bisect_left(points, lo), bisect.bisect_left(points, hi + 1)))
				edge_atoms[state, k] = atoms

	def closure(states):
		stack = list(states)
		seen = set(states)
		while stack:
			s = stack.pop()
			for cs, t in nfa.edges[s]:
				if cs is None and t not in seen:
					seen.add(t)
					stack.append(t)
		return frozenset(seen)

	first = closure([start])
	index = {first: 0}
	order = [first]
	result = []
	i = 0
	while i < len(order):
		current = order[i]
		i += 1
		moves = {}
		for s in current:
			for k, (cs, t) in enumerate(nfa.edges[s]):
				if cs:
					for a in edge_atoms[s, k]:
						moves.setdefault(a, set()).add(t)
		by_target = {}
		for a, targets in moves.items():
			target = closure(targets)
			if target not in index:
				index[target] = len(order)
				order.append(target)
			by_target.setdefault(index[target], []).append((points[a], points[a + 1] - 1))
		accepts = sorted({nfa.accept[s] for s in current if s in nfa.accept})
		accept = None
		if accepts:
			best = max(priority[t] for t in accepts)
			winners = [t for t in accepts if priority[t] == best]
			if len(winners) > 1:
				raise BuildError('lexical conflict: the same text can be read as %s'
					% ' or '.join(names[t] for t in winners))
			accept = winners[0]
		result.append((accept, sorted(((cs_norm(r), t) for t, r in by_target.items()), key=lambda x: x[1])))
	return result


# ------------------------------------------------------------------ the whole build

NONTERMINAL, TERMINAL, WHITESPACE, END, COMMENT_START, COMMENT_END, COMMENT_LINE, ERROR = range(8)


def build(text):
	src = GrmSource(text)
	if 'start symbol' not in src.params:
		raise BuildError('"Start Symbol" is not set')

	# symbols: EOF, Error, then the terminals, then the nonterminals
	symbols = [('EOF', END), ('Error', ERROR)]
	sym_index = {}
	defs = {}
	for name, tokens in src.terminal_defs:
		defs[name] = tokens
	if 'Whitespace' not in defs:
		defs['Whitespace'] = [('set', 'Whitespace'), ('op', '+')]
	kinds = {'Whitespace': WHITESPACE, 'Comment Start': COMMENT_START, 'Comment End': COMMENT_END, 'Comment Line': COMMENT_LINE}
	terminal_names = ['Whitespace'] + [n for n, _ in src.terminal_defs if n != 'Whitespace']
	for head, alt in src.rules:
		for kind, name in alt:
			if kind == 't' and name not in terminal_names:
				terminal_names.append(name)
	heads = []
	for head, _ in src.rules:
		if head not in heads:
			heads.append(head)
	for head, alt in src.rules:
		for kind, name in alt:
			if kind == 'nt' and name not in heads:
				raise BuildError('<%s> is used in <%s> but has no rule' % (name, head))
	start = src.params['start symbol']
	if start not in heads:
		raise BuildError('the start symbol <%s> has no rule' % start)
	for name in terminal_names:
		sym_index['t', name] = len(symbols)
		symbols.append((name, kinds.get(name, TERMINAL)))
	for name in heads:
		sym_index['nt', name] = len(symbols)
		symbols.append((name, NONTERMINAL))

	# tokenizer DFA
	nfa = Nfa()
	nfa_start = nfa.state()
	priority = {}
	names = {}
	for name in terminal_names:
		tokens = defs.get(name, [('lit', name)])
		a, b = regex_to_nfa(nfa, tokens, src, name)
		nfa.edge(nfa_start, a)
		t = sym_index['t', name]
		nfa.accept[b] = t
		names[t] = name
		# a terminal spelled as fixed text wins over a pattern that reads the same text
		priority[t] = 1 if all(k in ('lit', 'id') for k, _ in tokens) else 0
	dfa = build_dfa(nfa, nfa_start, priority, names)
	if dfa[0][0] is not None:
		raise BuildError('terminal %s matches the empty text' % names[dfa[0][0]])
	charsets = []
	charset_index = {}
	dfa_records = []
	for accept, edges in dfa:
		out = []
		for cs, target in edges:
			chars = ''.join(chr(c) for lo, hi in cs for c in range(lo, hi + 1))
			if chars not in charset_index:
				charset_index[chars] = len(charsets)
				charsets.append(chars)
			out.append((charset_index[chars], target))
		dfa_records.append((accept, out))

	# LALR(1) states
	def ply_name(kind, name):
		return ('T%d' if kind == 't' else 'N%d') % sym_index[kind, name]
	ply_terms = ['T%d' % sym_index['t', n] for n in terminal_names]
	grammar = yacc.Grammar(ply_terms)
	for head, alt in src.rules:
		grammar.add_production(ply_name('nt', head), [ply_name(k, n) for k, n in alt])
	grammar.set_start(ply_name('nt', start))
	table = yacc.LRGeneratedTable(grammar, 'LALR')

	def display(p):
		return p if p == '$end' else ('<%s>' if p[0] == 'N' else "'%s'") % symbols[int(p[1:])][0]
	problems = []
	for state, tok, resolution in table.sr_conflicts:
		problems.append('shift-reduce conflict in state %d on %s' % (state, display(tok)))
	for state, rule, rejected in table.rr_conflicts:
		problems.append('reduce-reduce conflict in state %d: <%s> ::= %s  /  <%s> ::= %s' % (state,
			symbols[int(rule.name[1:])][0], ' '.join(display(p) for p in rule.prod),
			symbols[int(rejected.name[1:])][0], ' '.join(display(p) for p in rejected.prod)))
	if problems:
		raise BuildError('LALR(1) conflicts:\n  ' + '\n  '.join(problems))

	def sym_of(p):
		return 0 if p == '$end' else int(p[1:])
	rules = [(sym_index['nt', head], [sym_index[k, n] for k, n in alt]) for head, alt in src.rules]
	lalr_records = []
	for state in range(len(table.lr_action)):
		actions = []
		for tok, value in table.lr_action[state].items():
			if value > 0:
				actions.append((sym_of(tok), 1, value))
			elif value < 0:
				actions.append((sym_of(tok), 2, -value - 1))   # ply's rule 0 is S' ::= <Start>
			else:
				actions.append((sym_of(tok), 4, 0))
		for nt, target in table.lr_goto.get(state, {}).items():
			actions.append((sym_of(nt), 3, target))
		actions.sort()
		lalr_records.append(actions)

	return write_cgt(src, symbols, sym_index['nt', start], charsets, rules, dfa_records, lalr_records)


# ------------------------------------------------------------------ CGT v1 writer

def write_cgt(src, symbols, start, charsets, rules, dfa_records, lalr_records):
	out = bytearray()

	def string(s):
		return s.encode('utf-16-le', 'surrogatepass') + b'\0\0'

	def record(*entries):
		out.extend(b'M' + struct.pack('<H', len(entries)))
		for kind, value in entries:
			out.extend(kind.encode('ascii'))
			if kind == 'b':
				out.extend(value.encode('ascii'))
			elif kind == 'B':
				out.append(1 if value else 0)
			elif kind == 'I':
				if not 0 <= value <= 0xFFFF:
					raise BuildError('table too large')
				out.extend(struct.pack('<H', value))
			elif kind == 'S':
				out.extend(string(value))

	E = ('E', None)
	out.extend(string('GOLD Parser Tables/v1.0'))
	p = src.params
	record(('b', 'P'), ('S', p.get('name', '')), ('S', p.get('version', '')), ('S', p.get('author', '')),
		('S', p.get('about', '')), ('B', src.case_sensitive), ('I', start))
	record(('b', 'T'), ('I', len(symbols)), ('I', len(charsets)), ('I', len(rules)), ('I', len(dfa_records)),
		('I', len(lalr_records)))
	for i, chars in enumerate(charsets):
		record(('b', 'C'), ('I', i), ('S', chars))
	for i, (name, kind) in enumerate(symbols):
		record(('b', 'S'), ('I', i), ('S', name), ('I', kind))
	for i, (head, rhs) in enumerate(rules):
		record(('b', 'R'), ('I', i), ('I', head), E, *[('I', s) for s in rhs])
	record(('b', 'I'), ('I', 0), ('I', 0))
	for i, (accept, edges) in enumerate(dfa_records):
		entries = [('b', 'D'), ('I', i), ('B', accept is not None), ('I', accept or 0), E]
		for cs, target in edges:
			entries += [('I', cs), ('I', target), E]
		record(*entries)
	for i, actions in enumerate(lalr_records):
		entries = [('b', 'L'), ('I', i), E]
		for symbol, action, target in actions:
			entries += [('I', symbol), ('I', action), ('I', target), E]
		record(*entries)
	return bytes(out)


def main(argv):
	if len(argv) != 3:
		sys.stderr.write('usage: goldbuild.py in.grm out.cgt\n')
		return 2
	try:
		with open(argv[1], encoding='utf-8-sig') as f:
			data = build(f.read())
	except BuildError as e:
		sys.stderr.write('%s: %s\n' % (argv[1], e))
		return 1
	with open(argv[2], 'wb') as f:
		f.write(data)
	return 0


if __name__ == '__main__':
	sys.exit(main(sys.argv))
