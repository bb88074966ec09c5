<?xml version="1.0" encoding="UTF-8"?>
<!-- MARCXML to BIBFRAME 2 RDF/XML: per record a bf:Work and a bf:Instance, named from baseuri and idfield -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:marc="http://www.loc.gov/MARC21/slim"
    xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#"
    xmlns:rdfs="http://www.w3.org/2000/01/rdf-schema#"
    xmlns:bf="http://id.loc.gov/ontologies/bibframe/"
    exclude-result-prefixes="marc">
  <xsl:output method="xml" indent="yes" encoding="UTF-8"/>
  <xsl:param name="baseuri" select="'http://example.org/'"/>
  <xsl:param name="idfield" select="'001'"/>
  <xsl:param name="serialization" select="'rdfxml'"/>
  <xsl:variable name="base">
    <xsl:value-of select="$baseuri"/>
    <xsl:if test="substring($baseuri, string-length($baseuri)) != '/'">/</xsl:if>
  </xsl:variable>

  <xsl:template match="/">
    <rdf:RDF>
      <xsl:apply-templates select="//marc:record"/>
    </rdf:RDF>
  </xsl:template>

  <xsl:template match="marc:record">
    <xsl:variable name="id">
      <xsl:choose>
        <xsl:when test="contains($idfield, '$')">
          <xsl:value-of select="substring-before(concat(normalize-space(marc:datafield[@tag = substring-before($idfield, '$')]/marc:subfield[@code = substring-after($idfield, '$')]), ' '), ' ')"/>
        </xsl:when>
        <xsl:otherwise>
          <xsl:value-of select="normalize-space(marc:controlfield[@tag = $idfield])"/>
        </xsl:otherwise>
      </xsl:choose>
    </xsl:variable>
    <xsl:variable name="uri" select="concat($base, $id)"/>
    <xsl:variable name="title" select="normalize-space(marc:datafield[@tag = '245']/marc:subfield[@code = 'a'])"/>
    <bf:Work rdf:about="{$uri}#Work">
      <bf:title><bf:Title><bf:mainTitle><xsl:value-of select="$title"/></bf:mainTitle></bf:Title></bf:title>
      <xsl:for-each select="marc:datafield[starts-with(@tag, '1')]/marc:subfield[@code = 'a']">
        <bf:contribution><bf:Contribution><bf:agent><bf:Agent><rdfs:label><xsl:value-of select="."/></rdfs:label></bf:Agent></bf:agent></bf:Contribution></bf:contribution>
      </xsl:for-each>
      <xsl:for-each select="marc:datafield[starts-with(@tag, '6')]/marc:subfield[@code = 'a']">
        <bf:subject><bf:Topic><rdfs:label><xsl:value-of select="."/></rdfs:label></bf:Topic></bf:subject>
      </xsl:for-each>
      <bf:hasInstance rdf:resource="{$uri}#Instance"/>
    </bf:Work>
    <bf:Instance rdf:about="{$uri}#Instance">
      <bf:instanceOf rdf:resource="{$uri}#Work"/>
      <bf:title><bf:Title><bf:mainTitle><xsl:value-of select="$title"/></bf:mainTitle></bf:Title></bf:title>
      <xsl:for-each select="marc:datafield[@tag = '020']/marc:subfield[@code = 'a']">
        <bf:identifiedBy><bf:Isbn><rdf:value><xsl:value-of select="."/></rdf:value></bf:Isbn></bf:identifiedBy>
      </xsl:for-each>
      <xsl:for-each select="marc:datafield[@tag = '260' or @tag = '264']/marc:subfield[@code = 'c']">
        <bf:provisionActivity><bf:ProvisionActivity><bf:date><xsl:value-of select="."/></bf:date></bf:ProvisionActivity></bf:provisionActivity>
      </xsl:for-each>
    </bf:Instance>
  </xsl:template>
</xsl:stylesheet>
